-- Go/No-Go DTC upload script.
-- Installed into Saved Games\DCS\Scripts and loaded from Export.lua by Go/No-Go.
-- Listens on UDP 127.0.0.1:42424 (DtcConnection.ScriptPort) for plain-text messages:
--   PING                                   -> FREE | BUSY
--   BEGIN                                  -> OK  (clears the pending sequence)
--   ADD\ndevice,command,value,holdMs,postDelayMs\n...  -> OK  (appends actions)
--   RUN                                    -> OK  (starts pressing the sequence)
-- Each frame it advances the running sequence: press (value), release (0) after holdMs,
-- then waits postDelayMs before the next action.

package.path  = package.path  .. ";" .. lfs.currentdir() .. "/LuaSocket/?.lua"
package.cpath = package.cpath .. ";" .. lfs.currentdir() .. "/LuaSocket/?.dll"
local socket = require("socket")

local GoNogoDTC = {
    port    = 42424,
    udp     = nil,
    pending = {},
    queue   = {},
    index   = 0,
    phase   = "idle",   -- idle | hold | post
    waitUntil = 0,
}

local function nowMs()
    return socket.gettime() * 1000
end

local function isBusy()
    return GoNogoDTC.index > 0
end

local function parseActions(body)
    for line in string.gmatch(body, "[^\n]+") do
        local d, c, v, h, p = string.match(line, "^%s*([%d%.%-]+),([%d%.%-]+),([%d%.%-]+),([%d%.%-]+),([%d%.%-]+)")
        if d then
            table.insert(GoNogoDTC.pending, {
                device = tonumber(d), command = tonumber(c), value = tonumber(v),
                hold = tonumber(h), post = tonumber(p),
            })
        end
    end
end

local function handleMessage(msg)
    local head, body = string.match(msg, "^(%u+)\n?(.*)$")
    if head == "PING" then
        return isBusy() and "BUSY" or "FREE"
    end
    if isBusy() then
        return "BUSY"
    end
    if head == "BEGIN" then
        GoNogoDTC.pending = {}
    elseif head == "ADD" then
        parseActions(body)
    elseif head == "RUN" then
        GoNogoDTC.queue = GoNogoDTC.pending
        GoNogoDTC.pending = {}
        if #GoNogoDTC.queue > 0 then
            GoNogoDTC.index = 1
            GoNogoDTC.phase = "idle"
        end
    else
        return "ERR"
    end
    return "OK"
end

local function receiveAll()
    while true do
        local msg, ip, port = GoNogoDTC.udp:receivefrom()
        if not msg then return end
        GoNogoDTC.udp:sendto(handleMessage(msg), ip, port)
    end
end

-- One step of the running sequence per frame, so a press and its release never share a frame.
local function advance()
    if not isBusy() then return end
    local action = GoNogoDTC.queue[GoNogoDTC.index]
    local now = nowMs()
    if GoNogoDTC.phase == "idle" then
        GetDevice(action.device):performClickableAction(action.command, action.value)
        GoNogoDTC.phase = "hold"
        GoNogoDTC.waitUntil = now + action.hold
    elseif GoNogoDTC.phase == "hold" and now >= GoNogoDTC.waitUntil then
        GetDevice(action.device):performClickableAction(action.command, 0)
        GoNogoDTC.phase = "post"
        GoNogoDTC.waitUntil = now + action.post
    elseif GoNogoDTC.phase == "post" and now >= GoNogoDTC.waitUntil then
        GoNogoDTC.phase = "idle"
        GoNogoDTC.index = GoNogoDTC.index + 1
        if GoNogoDTC.index > #GoNogoDTC.queue then
            GoNogoDTC.index = 0
            GoNogoDTC.queue = {}
        end
    end
end

-- Chain any export callbacks defined before this script was loaded.
local previousStart = LuaExportStart
local previousAfterNextFrame = LuaExportAfterNextFrame
local previousStop = LuaExportStop

LuaExportStart = function()
    if previousStart then previousStart() end
    GoNogoDTC.udp = socket.udp()
    GoNogoDTC.udp:setsockname("127.0.0.1", GoNogoDTC.port)
    GoNogoDTC.udp:settimeout(0)
end

LuaExportAfterNextFrame = function()
    if previousAfterNextFrame then previousAfterNextFrame() end
    if GoNogoDTC.udp then
        receiveAll()
        advance()
    end
end

LuaExportStop = function()
    if previousStop then previousStop() end
    if GoNogoDTC.udp then
        GoNogoDTC.udp:close()
        GoNogoDTC.udp = nil
    end
end
