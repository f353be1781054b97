/*
 * Switches DCS's VR mode by rewriting the enable flag inside the ["VR"] table of Saved
 * Games\Config\options.lua, and reads that flag back. Both methods try the same two regexes in the
 * same order: the brace-bounded pattern first, then the looser lookbehind pattern. Both rely on
 * group 1 being the text before the value and group 2 being the literal true or false. Failures
 * are logged and returned as false or null rather than thrown.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace DCSCockpitLauncher.Services
{
    public static class DcsVrService
    {
        /// <summary>
        /// Group 1 runs from the ["VR"] table opening to just before the value. The lazy [^}]*?
        /// stops the search at the first closing brace, so an enable key that lies after a '}' is
        /// not reached.
        /// </summary>
        private static readonly Regex VrEnablePattern = new(
            @"(\[""VR""\]\s*=\s*\{[^}]*?\[""enable""\]\s*=\s*)(true|false)",
            RegexOptions.Singleline | RegexOptions.Compiled);

        /// <summary>
        /// The lookbehind is not a capture, so here too group 1 is the enable prefix and group 2
        /// the value. Its .*? may cross braces, so it can find an enable key anywhere after the VR
        /// table opening.
        /// </summary>
        private static readonly Regex SimpleVrPattern = new(
            @"(?<=\[""VR""\]\s*=\s*\{.*?)(\[""enable""\]\s*=\s*)(true|false)",
            RegexOptions.Singleline | RegexOptions.Compiled);

        public static bool SetVrEnabled(string dcsSavedGamesPath, bool vrEnabled)
        {
            if (string.IsNullOrWhiteSpace(dcsSavedGamesPath))
            {
                LogService.Warn("[VR] DCS Saved Games path not set.");
                return false;
            }

            var optionsPath = Path.Combine(dcsSavedGamesPath, "Config", "options.lua");
            if (!File.Exists(optionsPath))
            {
                LogService.Warn($"[VR] options.lua not found: {optionsPath}");
                return false;
            }

            try
            {
                var content = File.ReadAllText(optionsPath);
                var newValue = vrEnabled ? "true" : "false";

                // Try the structured pattern first: ["VR"] = { ... ["enable"] = true/false
                if (VrEnablePattern.IsMatch(content))
                {
                    // Replaces every match, and ${1} puts the captured prefix back so only the
                    // literal changes. For example, with vrEnabled true, ["VR"] = { ["enable"] =
                    // false becomes ["VR"] = { ["enable"] = true.
                    var result = VrEnablePattern.Replace(content, $"${{1}}{newValue}");
                    // Equal text means the flag already held the requested value. This still
                    // counts as success, and the file is not written.
                    if (result != content)
                    {
                        File.WriteAllText(optionsPath, result);
                        LogService.Info($"[VR] Set VR enable = {newValue} in options.lua");
                        return true;
                    }
                    LogService.Info($"[VR] VR already set to {newValue} — no change needed.");
                    return true;
                }

                // Fallback: look for ["enable"] = true/false near a ["VR"] block
                if (SimpleVrPattern.IsMatch(content))
                {
                    // A count of 1 limits the rewrite to the first enable key after the VR
                    // opening. Any later enable key also satisfies the loose lookbehind, so
                    // without the count those would be rewritten too.
                    var result = SimpleVrPattern.Replace(content, $"${{1}}{newValue}", 1);
                    if (result != content)
                    {
                        File.WriteAllText(optionsPath, result);
                        LogService.Info($"[VR] Set VR enable = {newValue} in options.lua (fallback pattern)");
                        return true;
                    }
                    LogService.Info($"[VR] VR already set to {newValue} — no change needed.");
                    return true;
                }

                LogService.Warn("[VR] Could not find VR enable setting in options.lua. File may not have a VR section yet.");
                return false;
            }
            catch (Exception ex)
            {
                LogService.Error($"[VR] Failed to patch options.lua: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns null when the path is blank, the file is missing, neither pattern matches, or
        /// reading throws. Otherwise it returns whether group 2 is the literal true.
        /// </summary>
        public static bool? GetCurrentVrState(string dcsSavedGamesPath)
        {
            if (string.IsNullOrWhiteSpace(dcsSavedGamesPath))
                return null;

            var optionsPath = Path.Combine(dcsSavedGamesPath, "Config", "options.lua");
            if (!File.Exists(optionsPath))
                return null;

            try
            {
                var content = File.ReadAllText(optionsPath);
                var match = VrEnablePattern.Match(content);
                if (!match.Success)
                    match = SimpleVrPattern.Match(content);

                if (match.Success)
                    return match.Groups[2].Value == "true";
            }
            catch
            {
                // Ignore read errors
            }

            return null;
        }
    }
}
