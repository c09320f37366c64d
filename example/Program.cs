/*
 * Runs the generated code end to end. It fills a ConfigReferences whose PlayerConfig and
 * EnemyConfig members come only from generation, and lets ConfigLocator load them into its two
 * dictionaries. It then builds GameStateMachine from a GameContext and lists the states it
 * registered by their MyState, and builds AudioService over a two-group mixer and prints the group
 * found for each MixerGroup member. BootState and PlayState compile only because their generated
 * partials add BaseState as the base class.
 */
using System;
using Code.Infrastructure.Audio;
using Code.Infrastructure.Configs;
using Code.Infrastructure.Generators;
using UnityEngine.AddressableAssets;
using UnityEngine.Audio;

namespace Example
{
    [Config]
    public class PlayerConfig
    {
    }

    [Config(Multiple = true)]
    public class EnemyConfig
    {
    }

    public enum GameState
    {
        Boot,
        Play,
    }

    public class GameContext
    {
    }

    [State(typeof(GameState), typeof(GameContext))]
    public partial class BootState
    {
        /// <summary>
        /// The base call binds to the BaseState&lt;GameState, GameContext&gt; constructor that the
        /// generated partial declaration brings in as base class.
        /// </summary>
        public BootState(GameContext context) : base(context)
        {
        }

        /// <summary>
        /// The state machine uses this value as the key in States, so each state needs its own
        /// GameState member.
        /// </summary>
        public override GameState MyState => GameState.Boot;
    }

    [State(typeof(GameState), typeof(GameContext))]
    public partial class PlayState
    {
        public PlayState(GameContext context) : base(context)
        {
        }

        public override GameState MyState => GameState.Play;
    }

    [StateMachine(typeof(GameContext), typeof(GameState))]
    public partial class GameStateMachine
    {
    }

    [AudioMixerEnum]
    public enum MixerGroup
    {
        Music,
        Effects,
    }

    public static class Program
    {
        public static void Main()
        {
            // EnemyConfig is marked Multiple, so its generated member is a string path;
            // PlayerConfig's is an AssetReference.
            var references = new ConfigReferences { PlayerConfig = new AssetReference("player-config-guid"), EnemyConfig = "Configs/Enemies" };
            var locator = new ConfigLocator(references);
            foreach (var pair in locator._singleConfigReferences)
                Console.WriteLine("config " + pair.Key.Name + " -> asset " + pair.Value.AssetGUID);
            foreach (var pair in locator._multipleConfigReferences)
                Console.WriteLine("config " + pair.Key.Name + " -> path " + pair.Value);

            // The generated constructor creates BootState and PlayState with this context and adds
            // them to States.
            var machine = new GameStateMachine(new GameContext());
            foreach (var pair in machine.States)
                Console.WriteLine("state " + pair.Key + " -> " + pair.Value.GetType().Name);

            // FindMatchingGroups matches by substring, so "Master/Music" is found for Music and
            // "Master/Effects" for Effects; a member with no matching group would make the
            // generated [0] index throw.
            var audio = new AudioService(new AudioMixer(new AudioMixerGroup("Master/Music"), new AudioMixerGroup("Master/Effects")));
            foreach (var pair in audio._audioMixerGroups)
                Console.WriteLine("mixer " + pair.Key + " -> " + pair.Value.name);
        }
    }
}
