/*
 * Binds the Daybook display options to a BepInEx config file and turns them into HUD decisions:
 * whether the ledger and the strip may show, whether high contrast applies, and which ledger rows
 * pass. Each property reads the current config values when accessed. Filter packs the group
 * toggles and the activity option into a LedgerFilter, which tests each row by its group name and
 * by recorded activity.
 */
using BepInEx.Configuration;
using System;
namespace Daybook {
sealed internal class DisplaySettings {
    private readonly ConfigEntry<bool> showOverlay;
    private readonly ConfigEntry<bool> activityOnly;
    private readonly ConfigEntry<bool> highContrast;
    private readonly ConfigEntry<bool> materials;
    private readonly ConfigEntry<bool> foodAndSupplies;
    private readonly ConfigEntry<bool> currency;
    private readonly ConfigEntry<bool> progression;
    private readonly ConfigEntry<HudMode> mode;
    internal DisplaySettings(ConfigFile config) {
        showOverlay=config.Bind("Display","ShowOverlay",true,"Allow the Daybook HUD. False hides both views and overrides HudMode. Recording continues.");
        mode=config.Bind("Display","HudMode",HudMode.Both,"Choose Both, LedgerOnly, StripOnly, or Hidden. The ledger opens with the game's details control.");
        activityOnly=config.Bind("Display","ActivityOnly",false,"In the ledger, show only resources with observed gains, spending, or a balance change for the selected day.");
        highContrast=config.Bind("Display","HighContrast",false,"Use a darker background and brighter text and accents in both HUD views.");
        materials=config.Bind("Resource Groups","Materials",true,"Show Materials in the ledger.");
        foodAndSupplies=config.Bind("Resource Groups","FoodAndSupplies",true,"Show Food and Supplies in the ledger.");
        currency=config.Bind("Resource Groups","Currency",true,"Show Currency in the ledger.");
        progression=config.Bind("Resource Groups","Progression",true,"Show Progression in the ledger.");
    }
    /// <summary>
    /// ShowOverlay off makes both views false whatever HudMode says, and Hidden also makes both
    /// false because it matches neither mode test.
    /// </summary>
    internal bool AllowsLedger=>showOverlay.Value&&(mode.Value==HudMode.Both||mode.Value==HudMode.LedgerOnly);
    internal bool AllowsStrip=>showOverlay.Value&&(mode.Value==HudMode.Both||mode.Value==HudMode.StripOnly);
    internal bool HighContrast=>highContrast.Value;
    /// <summary>
    /// A new filter is built on each read, so config edits apply the next time it is read; for
    /// example, only Materials and Currency on gives Groups 1|4 = 5.
    /// </summary>
    internal LedgerFilter Filter=>new LedgerFilter((materials.Value?ResourceGroups.Materials:ResourceGroups.None)|(foodAndSupplies.Value?ResourceGroups.FoodAndSupplies:ResourceGroups.None)|(currency.Value?ResourceGroups.Currency:ResourceGroups.None)|(progression.Value?ResourceGroups.Progression:ResourceGroups.None),activityOnly.Value);
}
internal enum HudMode {
    Both,
    LedgerOnly,
    StripOnly,
    Hidden
}
[Flags]
internal enum ResourceGroups {
    None=0,
    Materials=1,
    FoodAndSupplies=2,
    Currency=4,
    Progression=8
}
internal readonly struct LedgerFilter {
    internal readonly ResourceGroups Groups;
    internal readonly bool ActivityOnly;
    internal LedgerFilter(ResourceGroups groups,bool activityOnly) {
        Groups=groups;
        ActivityOnly=activityOnly;
    }
    internal bool Includes(string group,Balance balance,bool recording) {
        // Names must match exactly, including case, and any other name maps to None.
        ResourceGroups resourceGroup=group=="Materials"?ResourceGroups.Materials:group=="Food and supplies"?ResourceGroups.FoodAndSupplies:group=="Currency"?ResourceGroups.Currency:group=="Progression"?ResourceGroups.Progression:ResourceGroups.None;
        // A None group always passes the mask test because masking with zero gives zero; with
        // Groups 5 and "Currency", 5&4 is 4, so it passes. With ActivityOnly set, no row passes
        // while recording is false.
        return (Groups&resourceGroup)==resourceGroup&&(!ActivityOnly||recording&&HasActivity(balance));
    }
    private static bool HasActivity(Balance balance) {
        // A balance change counts only when both Dawn and Now have values.
        if(balance.Earned>0||balance.Spent>0||(balance.Dawn.HasValue&&balance.Now.HasValue&&balance.Dawn.Value!=balance.Now.Value))
            return true;
        return false;
    }
}
}
