/*
 * Harmony patches tie the journal to the game's loads and saves. A load records the hash of the
 * game data, and each game save passes its run ID and hash to the plugin as a checkpoint.
 */
using HarmonyLib;
using SuperFantasyKingdom;
using System;
using UnityEngine;

namespace Daybook
{
    // Attribute saves when the game does
    internal static class GameCheckpoints
    {
        internal static DaybookPlugin Plugin;

        [HarmonyPatch(typeof(GameDataManager), nameof(GameDataManager.Load))]
        internal static class Load
        {
            private static void Prefix(GameData ___m_GameData)
            {
                // Reads the private m_GameData field as Load begins.
                if (Plugin != null) Plugin.LoadedHash = ___m_GameData?.hash;
            }
        }

        [Serializable]
        private sealed class SaveIdentity { public string runID; public string hash; }

        [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.Save), typeof(string), typeof(string))]
        internal static class Save
        {
            private static void Postfix(string __0, string __1)
            {
                // Only saves whose first argument ends in _game are handled, and the second
                // argument is parsed as JSON.
                if (Plugin == null || __0 == null || !__0.EndsWith("_game", StringComparison.Ordinal)) return;
                // Failures are reported to the plugin and not thrown back into the save.
                try
                {
                    SaveIdentity identity = JsonUtility.FromJson<SaveIdentity>(__1);
                    if (identity != null) Plugin.Checkpoint(identity.runID, identity.hash);
                }
                catch (Exception error) { Plugin.ReportJournalError(error); }
            }
        }
    }
}
