/*
 * Starts the plugin: applies every Harmony patch in the assembly, suspends another plugin's
 * overlapping sale prefix, and on any failure removes its patches, restores that prefix and
 * disables itself. Start waits two frames before attaching the bulk-trade controls to the economy
 * window. Fields caches reflected field lookups by type and name; BookLog limits each error
 * location to one logged error a minute; Notice shows an in-game notification when the
 * notification UI exists.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BetterTradeBook
{
    [BepInPlugin(Guid, "Better Trade Book", Version)]
    [BepInIncompatibility("BriviLin.EconomyOverhaul")]
    [BepInDependency(TradeSaleCompatibility.DizzyGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "BriviLin.BetterTradeBook";
        public const string Version = "1.0.0";
        internal static ManualLogSource Log;
        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            try
            {
                harmony = new Harmony(Guid);
                harmony.PatchAll(typeof(Plugin).Assembly);
                TradeSaleCompatibility.Install(harmony);
                Logger.LogInfo("Better Trade Book " + Version + " loaded.");
            }
            catch (Exception e)
            {
                // Rolls back whatever was applied before the failure so no partial patch set stays
                // active.
                harmony?.UnpatchAll(harmony.Id);
                TradeSaleCompatibility.Restore();
                Logger.LogError("Better Trade Book could not initialize; no patch kept. " + e);
                enabled = false;
            }
        }

        private IEnumerator Start()
        {
            // Waits two frames, then attaches only if the economy window instance exists by then.
            yield return null;
            yield return null;
            if (EconomyUI.instance) BulkTradeUI.Attach(EconomyUI.instance);
        }

        /// <summary>
        /// Removes this plugin's patches and returns the suspended prefix to its owner.
        /// </summary>
        private void OnDestroy()
        {
            harmony?.UnpatchAll(harmony.Id);
            TradeSaleCompatibility.Restore();
        }
    }

    internal static class Fields
    {
        private static readonly System.Collections.Generic.Dictionary<string, FieldInfo> cache =
            new System.Collections.Generic.Dictionary<string, FieldInfo>();

        /// <summary>
        /// The key joins the type's full name and the field name; a missing field throws
        /// MissingFieldException, and only found fields are cached.
        /// </summary>
        public static FieldInfo Find(Type type, string name)
        {
            string key = type.FullName + "." + name;
            FieldInfo cached;
            if (!cache.TryGetValue(key, out cached))
            {
                FieldInfo field = AccessTools.Field(type, name);
                if (field == null) throw new MissingFieldException(key);
                cache[key] = field;
                return field;
            }
            return cached;
        }
        /// <summary>
        /// Looks up the field on the object's runtime type, so the same name on different types
        /// gets separate cache entries.
        /// </summary>
        public static T Get<T>(object obj, string name)
        { return (T)Find(obj.GetType(), name).GetValue(obj); }
        public static void Set(object obj, string name, object value)
        { Find(obj.GetType(), name).SetValue(obj, value); }
        /// <summary>
        /// Method lookups are not cached; each call resolves the method again.
        /// </summary>
        public static object Call(object obj, string name, params object[] args)
        { return AccessTools.Method(obj.GetType(), name).Invoke(obj, args); }
    }

    internal static class BookLog
    {
        private static readonly System.Collections.Generic.Dictionary<string, float> last =
            new System.Collections.Generic.Dictionary<string, float>();

        internal static void Error(string where, Exception e)
        {
            float now = Time.realtimeSinceStartup;
            float at;
            // An error at the same location within 60 seconds of the last logged one is dropped;
            // the timestamp only moves when an error is actually logged.
            if (last.TryGetValue(where, out at) && now - at < 60f) return;
            last[where] = now;
            if (Plugin.Log != null)
                Plugin.Log.LogError("Trade book error while " + where + ": " + e);
        }
    }

    internal static class Notice
    {
        internal static void Show(string text)
        {
            if (NotificationUi.instance) NotificationUi.instance.ShowNotification(text);
        }
    }
}
