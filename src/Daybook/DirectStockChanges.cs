/*
 * Reports resource changes made through ResourceManager and FaithManager methods that take a
 * single int. Install attaches a Harmony postfix to each of these methods, and each postfix raises
 * Changed with the matching ResourceType. The plugin handles this event the same way as the game's
 * own OnResourceAmountChanged.
 */
using HarmonyLib;
using SuperFantasyKingdom;
using System;
using System.Reflection;

namespace Daybook
{
    internal static class DirectStockChanges
    {
        internal static event Action<ResourceType> Changed;
        internal static void Install(Harmony harmony)
        {
            // The postfixes take no parameters, so they report which resource changed but not the
            // new amount.
            void Watch(Type manager, string method, Action observed)
            {
                MethodInfo target = AccessTools.Method(manager, method, new[] { typeof(int) });
                harmony.Patch(target, postfix: new HarmonyMethod(observed.Method));
            }
            Type kingdom = typeof(ResourceManager);
            // The Set and AddTo variants share one postfix. Shards are reported as Mana and faith
            // as Worship.
            Watch(kingdom, "SetCoins", Coins); Watch(kingdom, "AddToCoins", Coins);
            Watch(kingdom, "SetShards", Shards); Watch(kingdom, "AddToShards", Shards);
            Watch(kingdom, "SetStars", Stars); Watch(kingdom, "AddToStars", Stars);
            Watch(kingdom, "SetSuperMetal", SuperMetal); Watch(kingdom, "AddToSuperMetal", SuperMetal);
            Watch(typeof(FaithManager), "SetFaith", Faith);
        }
        private static void Coins() => Changed?.Invoke(ResourceType.Coin);
        private static void Shards() => Changed?.Invoke(ResourceType.Mana);
        private static void Stars() => Changed?.Invoke(ResourceType.Stars);
        private static void SuperMetal() => Changed?.Invoke(ResourceType.SuperMetal);
        private static void Faith() => Changed?.Invoke(ResourceType.Worship);
    }
}
