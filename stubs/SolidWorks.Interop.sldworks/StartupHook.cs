// Stands in for the COM registry: a ProgID that a class of this assembly carries in its [ProgId]
// attribute gives that class; any other goes on to the runtime as before.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;

internal class StartupHook
{
    public static void Initialize()
    {
        new Harmony("SwCal.StartupHook").Patch(
            typeof(Type).GetMethod(nameof(Type.GetTypeFromProgID), new[] { typeof(string) }),
            new HarmonyMethod(typeof(StartupHook), nameof(FromProgId)));
    }

    static bool FromProgId(string __0, ref Type __result)
    {
        __result = typeof(StartupHook).Assembly.GetTypes()
            .FirstOrDefault(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == __0);
        return __result == null;
    }
}
