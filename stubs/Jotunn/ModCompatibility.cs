// Stand-in for Jotunn (the mod library): a plug-in that, like Jotunn, patches
// FejdStartup.ShowConnectError with its own handler, which here only says that it ran.
using BepInEx;
using HarmonyLib;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.26.0")]
    public class Main : BaseUnityPlugin
    {
        void Awake() => new Harmony("com.jotunn.jotunn").PatchAll(typeof(Main).Assembly);
    }
}

namespace Jotunn.Utils
{
    [HarmonyPatch]
    internal static class ModCompatibility
    {
        public static int Shown;

        [HarmonyPatch(typeof(FejdStartup), "ShowConnectError"), HarmonyPostfix]
        private static void FejdStartup_ShowConnectError(FejdStartup __instance)
        {
            Shown++;
            System.Console.WriteLine("[Jotunn] version compatibility window shown");
        }
    }
}
