/*
 * Holds the user's preferences and stores them as key=value lines in settings.ini under the local
 * application data folder. UserSettings.Defaults gives the starting values. Load overlays each
 * recognised line on them, clamping numbers to their allowed range or snapping them to the nearest
 * allowed choice, then applies migrations that overwrite chosen fields when the stored
 * SettingsRevision is below each threshold. Save applies the same clamps and normalizers and
 * always writes revision 321, so a file it has written skips every migration on the next load.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PrinoRel
{
    /// <summary>
    /// A bare new UserSettings() differs from Defaults: HostDisplayMode stays 0 and all seven
    /// shortcut gestures stay null, yet Clone and UserSettingsStore.Save call methods on each
    /// gesture.
    /// </summary>
    internal sealed class UserSettings
    {
        /// <summary>
        /// Load never reads a stored value for this field or ColorProfile and forces both off, and
        /// Save always writes 0 for both.
        /// </summary>
        public bool DarkMode;
        public int ColorProfile;
        public int Language;
        /// <summary>
        /// Clamped to 0..10 on load and on save.
        /// </summary>
        public int VideoQualityMode = 3;
        public bool VideoQualityAutomatic;
        /// <summary>
        /// NormalizeVideoResolution keeps this between 50 and 100 in steps of 5.
        /// </summary>
        public int VideoResolutionPercent = 75;
        public bool UseH264;
        public bool ShowStatistics;
        public int HostDisplayMode;
        public int CursorHighlightMode;
        public int SpecialKeyMode;
        public bool HearHostSystemAudio;
        public bool HearHostMicrophone;
        public bool SendClientSystemAudio;
        public bool SendClientMicrophone;
        public bool ShowClientPreviewOnHost;
        public int ClientPreviewMonitor;
        /// <summary>
        /// Bitrate and sample rate are snapped to the choices in their normalizers, and
        /// AudioChannels is clamped to 1 or 2.
        /// </summary>
        public int AudioBitrateKbps = 96;
        public int AudioSampleRate = 32000;
        public int AudioChannels = 2;
        /// <summary>
        /// Snapped to 0, 30, 60 or a multiple of 60 up to 540.
        /// </summary>
        public int AutoDisconnectMinutes = 180;
        public bool AutoReconnect = true;
        public int HostCursorDisplayMode = 2;
        public int HostConsentMode;
        public ShortcutGesture FullScreen;
        public ShortcutGesture ToggleLocalRemote;
        public ShortcutGesture MonitorAll;
        public ShortcutGesture Monitor1;
        public ShortcutGesture Monitor2;
        public ShortcutGesture Monitor3;
        public ShortcutGesture Monitor4;

        /// <summary>
        /// Load starts from these values, and each key found in the file overrides its field.
        /// </summary>
        public static UserSettings Defaults()
        {
            return new UserSettings {
                VideoQualityMode = 3, VideoQualityAutomatic = false, VideoResolutionPercent = 75, UseH264 = false, ShowStatistics = false, ColorProfile = 0, Language = 0,
                HostDisplayMode = 2,
                CursorHighlightMode = 0,
                SpecialKeyMode = 0,
                HearHostSystemAudio = false, HearHostMicrophone = false,
                SendClientSystemAudio = false, SendClientMicrophone = false,
                ShowClientPreviewOnHost = false, ClientPreviewMonitor = 0,
                AudioBitrateKbps = 96, AudioSampleRate = 32000, AudioChannels = 2,
                AutoDisconnectMinutes = 180,
                AutoReconnect = true, HostCursorDisplayMode = 2, HostConsentMode = 0,
                FullScreen = new ShortcutGesture { Key = Keys.F11 },
                ToggleLocalRemote = new ShortcutGesture { Key = Keys.F12, Control = true, Alt = true },
                MonitorAll = new ShortcutGesture { Key = Keys.D0, Control = true, Alt = true },
                Monitor1 = new ShortcutGesture { Key = Keys.D1, Control = true, Alt = true },
                Monitor2 = new ShortcutGesture { Key = Keys.D2, Control = true, Alt = true },
                Monitor3 = new ShortcutGesture { Key = Keys.D3, Control = true, Alt = true },
                Monitor4 = new ShortcutGesture { Key = Keys.D4, Control = true, Alt = true } };
        }

        /// <summary>
        /// Copies every field; gestures go through their own Clone, so each must be non-null.
        /// </summary>
        public UserSettings Clone()
        {
            return new UserSettings {
                DarkMode = DarkMode, ColorProfile = ColorProfile, Language = Language, VideoQualityMode = VideoQualityMode,
                VideoQualityAutomatic = VideoQualityAutomatic, VideoResolutionPercent = VideoResolutionPercent, UseH264 = UseH264, ShowStatistics = ShowStatistics,
                HostDisplayMode = HostDisplayMode, CursorHighlightMode = CursorHighlightMode, SpecialKeyMode = SpecialKeyMode,
                HearHostSystemAudio = HearHostSystemAudio, HearHostMicrophone = HearHostMicrophone,
                SendClientSystemAudio = SendClientSystemAudio, SendClientMicrophone = SendClientMicrophone,
                ShowClientPreviewOnHost = ShowClientPreviewOnHost, ClientPreviewMonitor = ClientPreviewMonitor,
                AudioBitrateKbps = AudioBitrateKbps, AudioSampleRate = AudioSampleRate, AudioChannels = AudioChannels,
                AutoDisconnectMinutes = AutoDisconnectMinutes, AutoReconnect = AutoReconnect, HostCursorDisplayMode = HostCursorDisplayMode, HostConsentMode = HostConsentMode,
                FullScreen = FullScreen.Clone(), ToggleLocalRemote = ToggleLocalRemote.Clone(), MonitorAll = MonitorAll.Clone(),
                Monitor1 = Monitor1.Clone(), Monitor2 = Monitor2.Clone(), Monitor3 = Monitor3.Clone(), Monitor4 = Monitor4.Clone() };
        }
    }

    internal static class UserSettingsStore
    {
        /// <summary>
        /// Each read creates the folder if it is missing and, when settings.ini is absent, copies
        /// one from a sibling folder under the same local application data root. Copy errors are
        /// ignored, so the path is returned even when no file exists yet. Load reads this property
        /// twice, and every TrySave repeats the check.
        /// </summary>
        private static string FilePath
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrinoRel");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "settings.ini");
                string legacyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DesktopBruecke", "settings.ini");
                try
                {
                    if (!File.Exists(path) && File.Exists(legacyPath)) File.Copy(legacyPath, path);
                }
                catch { }
                return path;
            }
        }

        /// <summary>
        /// Never throws. Recognised keys override the defaults, then the revision migrations run. A
        /// failure partway keeps the values read so far and neither migrates nor saves them.
        /// </summary>
        public static UserSettings Load()
        {
            UserSettings settings = UserSettings.Defaults();
            // Stays 0 when the file has no SettingsRevision or its value does not parse (TryParse
            // then sets it to 0), so every migration below runs.
            int revision = 0;
            // Set when the file carries VideoQualityLevel or VideoQualityAutomatic, both of which
            // Save writes; it suppresses the revision-270 quality remapping.
            bool qualityStored = false;
            try
            {
                // A missing file returns the defaults without running migrations or writing
                // anything.
                if (!File.Exists(FilePath)) return settings;
                string[] lines = File.ReadAllLines(FilePath, Encoding.UTF8);
                foreach (string line in lines)
                {
                    int separator = line.IndexOf('=');
                    // Lines with no '=' or an empty key are skipped. The key is not trimmed, so
                    // "Language = 1" matches nothing and is ignored like any unknown key. The
                    // value keeps everything after the first '=', and for a repeated key the last
                    // line wins.
                    if (separator < 1) continue;
                    string key = line.Substring(0, separator);
                    string value = line.Substring(separator + 1);
                    int number;
                    switch (key)
                    {
                        // Whatever these keys hold, both fields are reset to off and 0.
                        case "DarkMode":
                        case "ColorProfile":
                            settings.DarkMode = false;
                            settings.ColorProfile = 0;
                            break;
                        case "Language":
                            if (int.TryParse(value, out number)) settings.Language = Math.Max(0, Math.Min(1, number));
                            break;
                        case "SettingsRevision":
                            int.TryParse(value, out revision);
                            break;
                        case "VideoQualityMode":
                            if (int.TryParse(value, out number)) settings.VideoQualityMode = Math.Max(0, Math.Min(10, number));
                            break;
                        // This key feeds the same field as VideoQualityMode; Save writes it after
                        // that key, so in files from Save this line decides the value and also
                        // marks the quality as stored.
                        case "VideoQualityLevel":
                            if (int.TryParse(value, out number))
                            {
                                settings.VideoQualityMode = Math.Max(0, Math.Min(10, number));
                                qualityStored = true;
                            }
                            break;
                        case "VideoQualityAutomatic":
                            // Only "1" counts as true, as for most switches; the key's presence
                            // alone also marks the quality as stored.
                            settings.VideoQualityAutomatic = value == "1";
                            qualityStored = true;
                            break;
                        case "VideoResolutionPercent":
                            if (int.TryParse(value, out number)) settings.VideoResolutionPercent = NormalizeVideoResolution(number);
                            break;
                        case "UseH264":
                            // UseH264 and AutoReconnect work the other way: any value except "0",
                            // even an empty one, means true.
                            settings.UseH264 = value != "0";
                            break;
                        case "ShowStatistics":
                            settings.ShowStatistics = value == "1";
                            break;
                        case "HostDisplayMode":
                            if (int.TryParse(value, out number)) settings.HostDisplayMode = Math.Max(0, Math.Min(3, number));
                            break;
                        case "CursorHighlightMode":
                            if (int.TryParse(value, out number)) settings.CursorHighlightMode = Math.Max(0, Math.Min(4, number));
                            break;
                        case "SpecialKeyMode":
                            if (int.TryParse(value, out number)) settings.SpecialKeyMode = Math.Max(0, Math.Min(2, number));
                            break;
                        case "HearHostSystemAudio":
                            settings.HearHostSystemAudio = value == "1";
                            break;
                        case "HearHostMicrophone":
                            settings.HearHostMicrophone = value == "1";
                            break;
                        case "SendClientSystemAudio":
                            settings.SendClientSystemAudio = value == "1";
                            break;
                        case "SendClientMicrophone":
                            settings.SendClientMicrophone = value == "1";
                            break;
                        case "ShowClientPreviewOnHost":
                            settings.ShowClientPreviewOnHost = value == "1";
                            break;
                        case "ClientPreviewMonitor":
                            // No upper bound is applied here; only negative values are raised to
                            // 0.
                            if (int.TryParse(value, out number)) settings.ClientPreviewMonitor = Math.Max(0, number);
                            break;
                        case "AudioBitrateKbps":
                            if (int.TryParse(value, out number)) settings.AudioBitrateKbps = NormalizeAudioBitrate(number);
                            break;
                        case "AudioSampleRate":
                            if (int.TryParse(value, out number)) settings.AudioSampleRate = NormalizeAudioSampleRate(number);
                            break;
                        case "AudioChannels":
                            if (int.TryParse(value, out number)) settings.AudioChannels = Math.Max(1, Math.Min(2, number));
                            break;
                        case "AutoDisconnectMinutes":
                            if (int.TryParse(value, out number)) settings.AutoDisconnectMinutes = NormalizeAutoDisconnect(number);
                            break;
                        case "AutoReconnect":
                            settings.AutoReconnect = value != "0";
                            break;
                        case "HostCursorDisplayMode":
                            if (int.TryParse(value, out number)) settings.HostCursorDisplayMode = Math.Max(0, Math.Min(2, number));
                            break;
                        case "HostConsentMode":
                            if (int.TryParse(value, out number)) settings.HostConsentMode = Math.Max(0, Math.Min(1, number));
                            break;
                        case "FullScreen":
                            settings.FullScreen = ShortcutGesture.Parse(value, settings.FullScreen);
                            break;
                        case "ToggleLocalRemote":
                            settings.ToggleLocalRemote = ShortcutGesture.Parse(value, settings.ToggleLocalRemote);
                            break;
                        case "MonitorAll":
                            settings.MonitorAll = ShortcutGesture.Parse(value, settings.MonitorAll);
                            break;
                        case "Monitor1":
                            settings.Monitor1 = ShortcutGesture.Parse(value, settings.Monitor1);
                            break;
                        case "Monitor2":
                            settings.Monitor2 = ShortcutGesture.Parse(value, settings.Monitor2);
                            break;
                        case "Monitor3":
                            settings.Monitor3 = ShortcutGesture.Parse(value, settings.Monitor3);
                            break;
                        case "Monitor4":
                            settings.Monitor4 = ShortcutGesture.Parse(value, settings.Monitor4);
                            break;
                    }
                }
            }
            catch { return settings; }

            // The blocks run in ascending order and overwrite fields unconditionally, so an old
            // file ends with the last matching block's values. For revision 0: audio goes
            // 64/22050/1, then 128/44100/2, then 96/32000/2; video quality goes 1, then 5 with
            // automatic off in the 270 block, then 3; auto-disconnect goes 0, then 180. This block
            // does not save, but any revision below 220 also triggers the saving blocks below.
            if (revision < 220)
            {
                settings.HostDisplayMode = 2;
                settings.AudioBitrateKbps = 64;
                settings.AudioSampleRate = 22050;
                settings.AudioChannels = 1;
                settings.AutoDisconnectMinutes = 0;
            }
            if (revision < 230)
            {
                settings.HearHostSystemAudio = false;
                settings.HearHostMicrophone = false;
                settings.SendClientSystemAudio = false;
                settings.SendClientMicrophone = false;
                // Each TrySave writes the whole file with revision 321, so later blocks overwrite
                // earlier saves and the next load runs no migration.
                TrySave(settings);
            }
            if (revision < 231)
            {
                settings.VideoQualityMode = 1;
                settings.SpecialKeyMode = 0;
                TrySave(settings);
            }
            if (revision < 260)
            {
                settings.AutoReconnect = true;
                settings.HostCursorDisplayMode = 2;
                settings.HostConsentMode = 0;
                TrySave(settings);
            }
            // Remaps an old mode: 0 or less becomes 2, 2 becomes 10, anything else becomes 5, and
            // modes of 3 or more turn automatic quality on. For example, an old 4 becomes 5 with
            // automatic on, before the 300 block sets 3 with automatic off.
            if (revision < 270 && !qualityStored)
            {
                int oldMode = settings.VideoQualityMode;
                settings.VideoQualityAutomatic = oldMode >= 3;
                if (oldMode <= 0) settings.VideoQualityMode = 2;
                else if (oldMode == 2) settings.VideoQualityMode = 10;
                else settings.VideoQualityMode = 5;
                TrySave(settings);
            }
            if (revision < 280)
            {
                settings.AudioBitrateKbps = 128;
                settings.AudioSampleRate = 44100;
                settings.AudioChannels = 2;
                TrySave(settings);
            }
            if (revision < 290)
            {
                settings.AudioBitrateKbps = 96;
                settings.AudioSampleRate = 32000;
                settings.AudioChannels = 2;
                TrySave(settings);
            }
            if (revision < 300)
            {
                settings.VideoQualityMode = 3;
                settings.VideoQualityAutomatic = false;
                settings.AutoDisconnectMinutes = 180;
                TrySave(settings);
            }
            if (revision < 320)
            {
                settings.VideoResolutionPercent = 75;
                TrySave(settings);
            }
            return settings;
        }

        /// <summary>
        /// Lets migrations write the file without letting a write failure escape Load.
        /// </summary>
        private static void TrySave(UserSettings settings)
        {
            try { Save(settings); } catch { }
        }

        /// <summary>
        /// Writes every field through the same clamps and normalizers that Load uses, so
        /// out-of-range values in memory are stored corrected while the object itself keeps them.
        /// File errors propagate to the caller.
        /// </summary>
        public static void Save(UserSettings settings)
        {
            int quality = Math.Max(0, Math.Min(10, settings.VideoQualityMode));
            // Revision 321 is above every threshold in Load. VideoQualityMode and
            // VideoQualityLevel are written with the same clamped value.
            string[] lines = new string[] {
                "SettingsRevision=321",
                "DarkMode=0",
                "ColorProfile=0",
                "Language=" + Math.Max(0, Math.Min(1, settings.Language)),
                "VideoQualityMode=" + quality,
                "VideoQualityLevel=" + quality,
                "VideoQualityAutomatic=" + (settings.VideoQualityAutomatic ? "1" : "0"),
                "VideoResolutionPercent=" + NormalizeVideoResolution(settings.VideoResolutionPercent),
                "UseH264=" + (settings.UseH264 ? "1" : "0"),
                "ShowStatistics=" + (settings.ShowStatistics ? "1" : "0"),
                "HostDisplayMode=" + Math.Max(0, Math.Min(3, settings.HostDisplayMode)),
                "CursorHighlightMode=" + Math.Max(0, Math.Min(4, settings.CursorHighlightMode)),
                "SpecialKeyMode=" + Math.Max(0, Math.Min(2, settings.SpecialKeyMode)),
                "HearHostSystemAudio=" + (settings.HearHostSystemAudio ? "1" : "0"),
                "HearHostMicrophone=" + (settings.HearHostMicrophone ? "1" : "0"),
                "SendClientSystemAudio=" + (settings.SendClientSystemAudio ? "1" : "0"),
                "SendClientMicrophone=" + (settings.SendClientMicrophone ? "1" : "0"),
                "ShowClientPreviewOnHost=" + (settings.ShowClientPreviewOnHost ? "1" : "0"),
                "ClientPreviewMonitor=" + Math.Max(0, settings.ClientPreviewMonitor),
                "AudioBitrateKbps=" + NormalizeAudioBitrate(settings.AudioBitrateKbps),
                "AudioSampleRate=" + NormalizeAudioSampleRate(settings.AudioSampleRate),
                "AudioChannels=" + Math.Max(1, Math.Min(2, settings.AudioChannels)),
                "AutoDisconnectMinutes=" + NormalizeAutoDisconnect(settings.AutoDisconnectMinutes),
                "AutoReconnect=" + (settings.AutoReconnect ? "1" : "0"),
                "HostCursorDisplayMode=" + Math.Max(0, Math.Min(2, settings.HostCursorDisplayMode)),
                "HostConsentMode=" + Math.Max(0, Math.Min(1, settings.HostConsentMode)),
                "FullScreen=" + settings.FullScreen.Serialize(),
                "ToggleLocalRemote=" + settings.ToggleLocalRemote.Serialize(),
                "MonitorAll=" + settings.MonitorAll.Serialize(),
                "Monitor1=" + settings.Monitor1.Serialize(),
                "Monitor2=" + settings.Monitor2.Serialize(),
                "Monitor3=" + settings.Monitor3.Serialize(),
                "Monitor4=" + settings.Monitor4.Serialize() };
            // UTF8Encoding(true) writes a byte order mark; ReadAllLines with UTF-8 strips it, so
            // the first key still matches on load.
            File.WriteAllLines(FilePath, lines, new UTF8Encoding(true));
        }
        /// <summary>
        /// Clamps to 50..100, then rounds to the nearest multiple of 5: 72 becomes 70, 73 becomes
        /// 75, and 30 becomes 50.
        /// </summary>
        public static int NormalizeVideoResolution(int value) { return (int)Math.Round(Math.Max(50, Math.Min(100, value)) / 5.0) * 5; }

        /// <summary>
        /// Each normalizer returns the nearest listed choice. The strict comparison keeps the
        /// earlier, lower choice on a tie, so a bitrate of 80 (16 away from both 64 and 96) gives
        /// 64, and 1000 gives 192.
        /// </summary>
        public static int NormalizeAudioBitrate(int value) { int[] choices = new[] { 64, 96, 128, 192 }; int best = choices[0]; foreach (int choice in choices) if (Math.Abs(choice - value) < Math.Abs(best - value)) best = choice; return best; }
        /// <summary>
        /// A rate of 40000 is 4100 from 44100 and 8000 from 32000, so it becomes 44100.
        /// </summary>
        public static int NormalizeAudioSampleRate(int value) { int[] choices = new[] { 22050, 32000, 44100, 48000 }; int best = choices[0]; foreach (int choice in choices) if (Math.Abs(choice - value) < Math.Abs(best - value)) best = choice; return best; }
        /// <summary>
        /// Any negative value becomes 0, 1000 becomes 540, and 90 ties between 60 and 120 and keeps
        /// 60.
        /// </summary>
        public static int NormalizeAutoDisconnect(int value) { int[] choices = new[] { 0, 30, 60, 120, 180, 240, 300, 360, 420, 480, 540 }; int best = choices[0]; foreach (int choice in choices) if (Math.Abs(choice - value) < Math.Abs(best - value)) best = choice; return best; }
    }
}
