/*
 * The window's texts by key. English is the one table; Language is the interface language that
 * InstallerLanguage picks from the UI culture, and RightToLeft is set for its right-to-left
 * languages. A key with arguments fills them in with String.Format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PeldeNor {
    internal static class InstallerLocale {
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>(StringComparer.Ordinal) {
            { "welcome", "Install ObnoLin" },
            { "slogan", "Notes that follow you everywhere" },
            { "install", "Install" },
            { "custom", "Custom install" },
            { "back", "Back" },
            { "change", "Change" },
            { "location", "Install location" },
            { "chooseLocation", "Choose the install location" },
            { "desktop", "Create a desktop shortcut" },
            { "pinTaskbar", "Pin to the taskbar" },
            { "associations", "Open supported files with ObnoLin" },
            { "launch", "Start ObnoLin when setup finishes" },
            { "checking", "Checking your system" },
            { "checkingLatestVersion", "Checking for the latest version" },
            { "preparing", "Preparing the installation" },
            { "wait", "This will only take a moment." },
            { "downloading", "Downloading" },
            { "installing", "Installing" },
            { "pause", "Pause" },
            { "paused", "The download is paused." },
            { "resume", "Resume" },
            { "retry", "Try again" },
            { "chooseAnotherLocation", "Choose another location" },
            { "complete", "Installation complete" },
            { "ready", "ObnoLin is ready to use." },
            { "open", "Open ObnoLin" },
            { "openApp", "Open {0}" },
            { "close", "Close" },
            { "incomplete", "Installation incomplete" },
            { "network", "Setup could not reach the download server. Check your connection and try again." },
            { "invalidPackage", "The installation package is damaged or not genuine." },
            { "invalidPath", "This install location cannot be used. Choose another folder." },
            { "diskPermission", "Setup could not write to the install location." },
            { "clearSpaceRetry", "There is not enough free space. Free up some space and try again." },
            { "volumeSpaceLow", "{0} does not have enough free space." },
            { "volumeDriveName", "Drive {0}:" },
            { "launchFailed", "ObnoLin could not be started." },
            { "quitManually", "ObnoLin is running. Quit it and try again." },
            { "reinstallOverwrite", "Reinstall and overwrite the current copy" },
            { "alreadyLatestHeading", "ObnoLin is up to date" },
            { "alreadyLatestDetail", "{0} {1} is already installed." },
            { "newerInstalledHeading", "A newer version is installed" },
            { "newerInstalledDetail", "{0} {1} is already installed, which is newer than this setup." },
            { "shortcutCompletionRecovery", "The desktop shortcut could not be created." },
            { "shortcutCompletionStart", "You can start ObnoLin from the Start menu." }
        };

        internal static string Language { get { return InstallerLanguage.Current; } }

        internal static bool RightToLeft { get { string language = Language; return language == "ar" || language == "he"; } }

        internal static string Text(string key, params object[] args) {
            string text;
            if (key == null || !English.TryGetValue(key, out text)) return key ?? "";
            return args == null || args.Length == 0 ? text : String.Format(CultureInfo.CurrentCulture, text, args);
        }
    }
}
