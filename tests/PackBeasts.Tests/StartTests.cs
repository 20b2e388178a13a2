/*
 * Checks that the plugin started inside the shared game fixture: its config file holds the general
 * and riding sections with the riding acceleration default of 1, every plugin type that declares a
 * static method marked with a HarmonyPatch attribute got at least one patch applied, and the
 * fixture's captured log contains the load message.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace PackBeasts.Tests
{
    [Collection("Game")]
    public class StartTests
    {
        private readonly GameFixture m_game;

        public StartTests(GameFixture game) { m_game = game; }

        [Fact]
        public void START_PluginStart()
        {
            string cfg = File.ReadAllText(m_game.ConfigFile);
            Assert.Contains("[1 - General]", cfg);
            Assert.Contains("[6 - Riding]", cfg);
            Assert.Contains("Riding acceleration = 1", cfg);

            // Any such type that does not declare a single applied prefix, postfix, transpiler or
            // finalizer is listed by full name, so a failure names the skipped classes.
            var patchClasses = typeof(PackBeastsPlugin).Assembly.GetTypes()
                .Where(t => t.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)
                    .Any(m => m.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0))
                .ToList();
            var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
                .Select(p => p.PatchMethod.DeclaringType).ToHashSet();
            Assert.Empty(patchClasses.Where(t => !applied.Contains(t)).Select(t => t.FullName));

            Assert.Contains(m_game.Lines, l => l.Contains("PackBeasts 1.7.6 loaded"));
        }
    }
}
