-- Stand-in for DCS World (the host that runs GoNogoDTC.lua) — not DCS, and no part of the script.
-- Defines only the DCS globals the script uses (lfs.currentdir, GetDevice(n):performClickableAction),
-- loads the real script, calls its export callbacks every few milliseconds, and prints each
-- cockpit action it receives as "ACTION <device> <command> <value>".
-- Usage: lua5.1 stubs/dcs/dcs.lua path/to/GoNogoDTC.lua
local socket = require("socket")

io.stdout:setvbuf("line")

lfs = {
    currentdir = function() return "." end,
}

function GetDevice(device)
    return {
        performClickableAction = function(_, command, value)
            print(string.format("ACTION %d %d %s", device, command, tostring(value)))
        end,
    }
end

dofile(assert(arg[1], "usage: lua5.1 dcs.lua GoNogoDTC.lua"))

LuaExportStart()
print("READY")
while true do
    LuaExportAfterNextFrame()
    socket.sleep(0.005)
end
