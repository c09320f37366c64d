// The caller's side of the generators: the attributes they look up and the partial classes and
// base classes that their generated code completes, with only the members that code uses.
using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using UnityEngine.Audio;

namespace Code.Infrastructure.Generators
{
    /// <summary>
    /// Tests show that a class marked with this attribute gets an AssetReference field and an entry
    /// in the single-config dictionary, and with Multiple set it gets a string field and an entry
    /// in the multiple-config dictionary.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class Config : Attribute
    {
        public bool Multiple { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class State : Attribute
    {
        /// <summary>
        /// Only manualInherit is stored; the generator reads both types from the attribute
        /// arguments in source. When manualInherit is true, either positional or named, the
        /// generated partial names no base, so the class must derive from BaseState itself.
        /// </summary>
        public State(Type stateEnum, Type context, bool manualInherit = false)
        {
            ManualInherit = manualInherit;
        }

        public bool ManualInherit { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StateMachine : Attribute
    {
        /// <summary>
        /// The body is empty because the generator reads the arguments from source; note that the
        /// order is context then enum, the reverse of State.
        /// </summary>
        public StateMachine(Type context, Type stateEnum)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Enum)]
    public sealed class AudioMixerEnum : Attribute
    {
    }
}

namespace Code.Infrastructure.StateMachine
{
    /// <summary>
    /// Generated partials of [State] classes derive from this; such a class must chain its
    /// constructor to base(context) and override MyState.
    /// </summary>
    public abstract class BaseState<TState, TContext>
    {
        protected BaseState(TContext context)
        {
        }

        public abstract TState MyState { get; }
    }

    public abstract class AbstractStateMachine<TState, TContext>
    {
        protected AbstractStateMachine(TContext context)
        {
            StateMachineContext = context;
        }

        protected TContext StateMachineContext { get; }
        /// <summary>
        /// The generated constructor adds every state of the matching context, keyed by MyState;
        /// Dictionary.Add throws if two states report the same value.
        /// </summary>
        public Dictionary<TState, BaseState<TState, TContext>> States { get; } = new Dictionary<TState, BaseState<TState, TContext>>();
    }
}

namespace Code.Infrastructure.Configs
{
    public partial class ConfigReferences
    {
    }

    public partial class ConfigLocator
    {
        /// <summary>
        /// Keyed by config type; the values are copied from the generated ConfigReferences fields.
        /// </summary>
        internal readonly Dictionary<Type, AssetReference> _singleConfigReferences = new Dictionary<Type, AssetReference>();
        internal readonly Dictionary<Type, string> _multipleConfigReferences = new Dictionary<Type, string>();
        private readonly ConfigReferences _configReferences;

        public ConfigLocator(ConfigReferences configReferences)
        {
            _configReferences = configReferences;
            // Called after _configReferences is set, because the generated body reads it; without
            // a generated body the call compiles away.
            LoadConfigs();
        }

        partial void LoadConfigs();
    }
}

namespace Code.Infrastructure.Audio
{
    public partial class AudioService
    {
        /// <summary>
        /// Keys are members of [AudioMixerEnum] enums, boxed as Enum.
        /// </summary>
        internal readonly Dictionary<Enum, AudioMixerGroup> _audioMixerGroups = new Dictionary<Enum, AudioMixerGroup>();
        private readonly AudioMixer _mixer;

        public AudioService(AudioMixer mixer)
        {
            _mixer = mixer;
            // Called after _mixer is set; because the partial declaration has an access modifier,
            // the generated file must provide its body or the class does not compile.
            InitializeMixer();
        }

        private partial void InitializeMixer();
    }
}
