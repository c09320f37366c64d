/*
 * Checks the config, state machine and audio mixer generators by compiling C# source strings with
 * Roslyn, together with the Unity stubs and example/Caller.cs read from disk. All three generators
 * run in one driver, and each test reads generated sources by hint name and checks that the
 * updated compilation has no errors. Sources are built from the Game prefix, which leaves its
 * namespace open, plus snippets that close it. Cases cover the normal output, omitted caller
 * types, ManualInherit, filtering by context, unreadable attribute arguments and enums without the
 * attribute.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace Code.Generators.Tests
{
    public class GeneratorTests
    {
        /// <summary>
        /// The namespace brace is left open, so every source built from this must append a closing
        /// "}".
        /// </summary>
        private const string Game =
            "using Code.Infrastructure.Generators;\n" +
            "namespace Game\n" +
            "{\n" +
            "    public enum GameState { Boot, Play }\n" +
            "    public class GameContext { }\n";

        private const string Configs = Game +
            "    [Config] public class PlayerConfig { }\n" +
            "    [Config(Multiple = true)] public class EnemyConfig { }\n" +
            "}";

        private const string Machine = "    [StateMachine(typeof(GameContext), typeof(GameState))] public partial class GameStateMachine { }\n}";

        /// <summary>
        /// The generated class compiles only if the generated partial supplies BaseState or
        /// baseType names it; context must match the attribute's context type, for example
        /// "MenuContext" for a MenuContext state.
        /// </summary>
        private static string State(string name, string attribute, string context = "GameContext", string baseType = "") =>
            "    [State(" + attribute + ")] public partial class " + name + baseType + "\n" +
            "    {\n" +
            "        public " + name + "(" + context + " context) : base(context) { }\n" +
            "        public override GameState MyState => GameState.Boot;\n" +
            "    }\n";

        /// <summary>
        /// CallerFilePath gives this file's path at compile time; going two levels up from
        /// tests/Code.Generators.Tests reaches the folder that holds stubs and example.
        /// </summary>
        private static string Root([CallerFilePath] string path = "") => Path.Combine(Path.GetDirectoryName(path), "..", "..");

        private static (GeneratorDriverRunResult Result, Compilation Output) Run(string source, bool withCaller = true)
        {
            var root = Root();
            // With withCaller false only the given source is compiled, so caller types can be
            // declared partly or left out.
            var callerFiles = withCaller ? Directory.GetFiles(Path.Combine(root, "stubs/UnityEngine")).Append(Path.Combine(root, "example/Caller.cs")) : Array.Empty<string>();
            var trees = callerFiles.Select(static f => File.ReadAllText(f))
                                   .Append(source)
                                   .Select(static s => CSharpSyntaxTree.ParseText(s));
            // On .NET Core this data entry lists the runtime's assemblies separated by the path
            // separator, and referencing them all gives the test compilation the base library.
            var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
                                                                                         .Select(static p => MetadataReference.CreateFromFile(p));
            var compilation = CSharpCompilation.Create("Game", trees, references, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

            var driver = CSharpGeneratorDriver.Create(new ConfigGenerator(), new StateMachineGenerator(), new AudioMixerGenerator())
                                              .RunGeneratorsAndUpdateCompilation(compilation, out var output, out _);
            return (driver.GetRunResult(), output);
        }

        private static string Generated(GeneratorDriverRunResult result, string hintName) =>
            result.Results.SelectMany(static r => r.GeneratedSources).Single(s => s.HintName == hintName).SourceText.ToString();

        private static void AssertCompiles(Compilation output) =>
            Assert.Empty(output.GetDiagnostics().Where(static d => d.Severity == DiagnosticSeverity.Error));

        [Fact]
        public void ConfigLocatorLoadsEachConfigIntoItsDictionary()
        {
            var (result, output) = Run(Configs);

            var locator = Generated(result, "ConfigLocator.g.cs");
            Assert.Contains("_singleConfigReferences.Add(typeof(global::Game.PlayerConfig), _configReferences.PlayerConfig);", locator);
            Assert.Contains("_multipleConfigReferences.Add(typeof(global::Game.EnemyConfig), _configReferences.EnemyConfig);", locator);
            AssertCompiles(output);
        }

        [Fact]
        public void ConfigReferencesGetAFieldPerConfig()
        {
            var (result, output) = Run(Configs);

            var references = Generated(result, "ConfigReferences.g.cs");
            Assert.Contains("public global::UnityEngine.AddressableAssets.AssetReference PlayerConfig;", references);
            Assert.Contains("public string EnemyConfig;", references);
            AssertCompiles(output);
        }

        [Fact]
        public void StateGetsItsBaseState()
        {
            var (result, output) = Run(Game + State("BootState", "typeof(GameState), typeof(GameContext)") + "}");

            Assert.Contains("partial class BootState : global::Code.Infrastructure.StateMachine.BaseState<global::Game.GameState, global::Game.GameContext>",
                            Generated(result, "Game.BootState.State.g.cs"));
            AssertCompiles(output);
        }

        [Fact]
        public void StateMachineCreatesAndRegistersEveryStateOfItsContext()
        {
            var source = Game +
                         State("BootState", "typeof(GameState), typeof(GameContext)") +
                         State("PlayState", "typeof(GameState), typeof(GameContext)") +
                         Machine;
            var (result, output) = Run(source);

            var machine = Generated(result, "Game.GameStateMachine.StateMachine.g.cs");
            Assert.Contains("partial class GameStateMachine : global::Code.Infrastructure.StateMachine.AbstractStateMachine<global::Game.GameState, global::Game.GameContext>", machine);
            // The text includes the newline and indentation of the generated code, and the
            // numbering expects BootState, declared first, as state0.
            Assert.Contains("var state0 = new global::Game.BootState(StateMachineContext);\n            States.Add(state0.MyState, state0);", machine);
            Assert.Contains("var state1 = new global::Game.PlayState(StateMachineContext);\n            States.Add(state1.MyState, state1);", machine);
            AssertCompiles(output);
        }

        [Fact]
        public void AudioMixerMapsEachEnumMemberToItsGroup()
        {
            var source = Game + "    [AudioMixerEnum] public enum MixerGroup { Music, Effects }\n}";
            var (result, output) = Run(source);

            var mixer = Generated(result, "AudioMixer.g.cs");
            Assert.Contains("_audioMixerGroups.Add(global::Game.MixerGroup.Music, _mixer.FindMatchingGroups(\"Music\")[0]);", mixer);
            Assert.Contains("_audioMixerGroups.Add(global::Game.MixerGroup.Effects, _mixer.FindMatchingGroups(\"Effects\")[0]);", mixer);
            AssertCompiles(output);
        }

        [Fact]
        public void NothingIsEmittedForACallerTypeThatIsMissing()
        {
            const string attributes =
                "namespace Code.Infrastructure.Generators { public class Config : System.Attribute { public bool Multiple { get; set; } } public class AudioMixerEnum : System.Attribute { } }\n" +
                "namespace Game { [Code.Infrastructure.Generators.Config] public class PlayerConfig { } [Code.Infrastructure.Generators.AudioMixerEnum] public enum MixerGroup { Music } }\n";

            // Each run declares only one of the two partial classes and neither AudioService nor
            // the state types, and expects exactly one generated file named after that class.
            foreach (var present in new[] { "ConfigLocator", "ConfigReferences" })
            {
                var (result, _) = Run(attributes + "namespace Code.Infrastructure.Configs { public partial class " + present + " { } }", withCaller: false);
                Assert.Equal(new[] { present + ".g.cs" }, result.Results.SelectMany(static r => r.GeneratedSources).Select(static s => s.HintName));
            }
        }

        [Fact]
        public void ManualInheritLeavesTheStateWithoutABase()
        {
            // The classes name their base here because ManualInherit leaves it out of the
            // generated partial; the "\n" in the assertions checks that nothing follows the class
            // name.
            const string baseType = " : Code.Infrastructure.StateMachine.BaseState<GameState, GameContext>";
            var source = Game +
                         State("NamedState", "typeof(GameState), typeof(GameContext), ManualInherit = true", baseType: baseType) +
                         State("PositionalState", "typeof(GameState), typeof(GameContext), true", baseType: baseType) +
                         "}";
            var (result, output) = Run(source);

            Assert.Contains("partial class NamedState\n", Generated(result, "Game.NamedState.State.g.cs"));
            Assert.Contains("partial class PositionalState\n", Generated(result, "Game.PositionalState.State.g.cs"));
            AssertCompiles(output);
        }

        [Fact]
        public void StateMachineRegistersOnlyTheStatesOfItsOwnContext()
        {
            var source = Game +
                         "    public class MenuContext { }\n" +
                         State("BootState", "typeof(GameState), typeof(GameContext)") +
                         State("MenuState", "typeof(GameState), typeof(MenuContext)", "MenuContext") +
                         Machine;
            var (result, output) = Run(source);

            var machine = Generated(result, "Game.GameStateMachine.StateMachine.g.cs");
            Assert.Contains("new global::Game.BootState(StateMachineContext)", machine);
            // MenuState uses MenuContext, not GameContext, so the GameContext machine must not
            // mention it.
            Assert.DoesNotContain("MenuState", machine);
            AssertCompiles(output);
        }

        [Fact]
        public void StateWhoseTypesCannotBeReadIsSkipped()
        {
            var source = Game +
                         "    [State(null, typeof(GameContext))] public partial class UnreadableState { }\n" +
                         Machine;
            // All generated trees are joined instead of using Generated, because there must be no
            // file for UnreadableState and Single would throw.
            var generated = string.Concat(Run(source).Result.GeneratedTrees.Select(static t => t.ToString()));

            Assert.Contains("partial class GameStateMachine", generated);
            Assert.DoesNotContain("UnreadableState", generated);
        }

        [Fact]
        public void EnumWithoutAudioMixerEnumAddsNothing()
        {
            // Flags alone does not mark the enum, but AudioMixer.g.cs must still exist, or
            // Generated would throw.
            var source = Game + "    [System.Flags] public enum Layers { Music }\n}";
            var (result, output) = Run(source);

            Assert.DoesNotContain("_audioMixerGroups.Add", Generated(result, "AudioMixer.g.cs"));
            AssertCompiles(output);
        }
    }
}
