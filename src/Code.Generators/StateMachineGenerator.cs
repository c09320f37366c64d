/*
 * Generates base classes and constructors for a state machine framework from the State and
 * StateMachine attributes. Every attributed class declaration is read twice, once as a possible
 * state and once as a possible machine. Each state gets its own file that, unless ManualInherit is
 * set, makes it derive from BaseState. Each machine is paired with the collected list of all
 * states and gets a constructor. That constructor creates every state sharing its context type and
 * registers it in States under its MyState value.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Code.Generators
{
    [Generator]
    public sealed class StateMachineGenerator : IIncrementalGenerator
    {
        private const string StateAttribute = GeneratorHelpers.AttributesNamespace + ".State";
        private const string StateMachineAttribute = GeneratorHelpers.AttributesNamespace + ".StateMachine";
        private const string StateMachineNamespace = "global::Code.Infrastructure.StateMachine";

        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            // The same cheap predicate feeds both pipelines. ReadState and ReadMachine each return
            // null unless their own attribute is present.
            var states = context.SyntaxProvider
                .CreateSyntaxProvider(
                    static (node, _) => node is ClassDeclarationSyntax cds && cds.AttributeLists.Count > 0,
                    static (ctx, ct) => ReadState(ctx, ct))
                .Where(static s => s != null);

            var machines = context.SyntaxProvider
                .CreateSyntaxProvider(
                    static (node, _) => node is ClassDeclarationSyntax cds && cds.AttributeLists.Count > 0,
                    static (ctx, ct) => ReadMachine(ctx, ct))
                .Where(static m => m != null);

            // States stay uncollected here, so each one yields its own source file.
            context.RegisterSourceOutput(states, static (spc, state) => EmitState(spc, state));

            // Every machine receives the full state list, and EmitMachine does the filtering by
            // context.
            context.RegisterSourceOutput(machines.Combine(states.Collect()), static (spc, pair) =>
                EmitMachine(spc, pair.Left, pair.Right));
        }

        private static StateInfo ReadState(GeneratorSyntaxContext ctx, System.Threading.CancellationToken ct)
        {
            if (ctx.SemanticModel.GetDeclaredSymbol(ctx.Node, ct) is not INamedTypeSymbol symbol)
                return null;
            var attr = GeneratorHelpers.FindAttribute(symbol, StateAttribute);
            if (attr == null)
                return null;

            // For State, the enum is type argument 0 and the context is argument 1; ReadMachine
            // reads them in the opposite order. If either is missing, the class is ignored.
            var stateEnum = GeneratorHelpers.TypeArg(attr, 0);
            var context = GeneratorHelpers.TypeArg(attr, 1);
            if (stateEnum == null || context == null)
                return null;

            // HintBase is the display name and is used only to build the hint name. FullName is
            // what the generated code refers to.
            return new StateInfo
            {
                Namespace = GeneratorHelpers.GetNamespace(symbol),
                Name = symbol.Name,
                FullName = GeneratorHelpers.FullyQualifiedName(symbol),
                HintBase = symbol.ToDisplayString(),
                StateEnum = GeneratorHelpers.FullyQualifiedName(stateEnum),
                Context = GeneratorHelpers.FullyQualifiedName(context),
                ManualInherit = GeneratorHelpers.BoolArg(attr, 2, "ManualInherit"),
            };
        }

        private static MachineInfo ReadMachine(GeneratorSyntaxContext ctx, System.Threading.CancellationToken ct)
        {
            if (ctx.SemanticModel.GetDeclaredSymbol(ctx.Node, ct) is not INamedTypeSymbol symbol)
                return null;
            var attr = GeneratorHelpers.FindAttribute(symbol, StateMachineAttribute);
            if (attr == null)
                return null;

            var context = GeneratorHelpers.TypeArg(attr, 0);
            var stateEnum = GeneratorHelpers.TypeArg(attr, 1);
            if (stateEnum == null || context == null)
                return null;

            return new MachineInfo
            {
                Namespace = GeneratorHelpers.GetNamespace(symbol),
                Name = symbol.Name,
                HintBase = symbol.ToDisplayString(),
                StateEnum = GeneratorHelpers.FullyQualifiedName(stateEnum),
                Context = GeneratorHelpers.FullyQualifiedName(context),
            };
        }

        private static void EmitState(SourceProductionContext spc, StateInfo state)
        {
            // With ManualInherit, the generated part adds no base type and leaves it to the
            // class's own declaration. Otherwise it derives from BaseState, with the enum first
            // and the context second.
            string inheritance = state.ManualInherit
                ? ""
                : " : " + StateMachineNamespace + ".BaseState<" + state.StateEnum + ", " + state.Context + ">";

            string body =
                "    partial class " + state.Name + inheritance + "\n" +
                "    {\n" +
                "    }";

            // The .State suffix keeps this hint name apart from the .StateMachine one when one
            // class carries both attributes.
            spc.AddSource(GeneratorHelpers.HintName(state.HintBase + ".State"), GeneratorHelpers.Header + GeneratorHelpers.Wrap(state.Namespace, body));
        }

        private static void EmitMachine(SourceProductionContext spc, MachineInfo machine, ImmutableArray<StateInfo> allStates)
        {
            // States match a machine when their fully qualified context names are equal as
            // strings; the state enum is not compared. Ordinal ordering by full name keeps the
            // numbering stable.
            var relevant = allStates.Where(s => s.Context == machine.Context)
                                    .OrderBy(s => s.FullName, System.StringComparer.Ordinal)
                                    .ToList();

            var entries = new StringBuilder();
            for (int i = 0; i < relevant.Count; i++)
            {
                // For states G.Idle and G.Run, this yields state0 = new
                // G.Idle(StateMachineContext) and state1 for G.Run. Each is then added to States
                // keyed by its MyState.
                entries.Append(string.Format("            var state{0} = new {1}(StateMachineContext);\n", i, relevant[i].FullName));
                entries.Append(string.Format("            States.Add(state{0}.MyState, state{0});\n", i));
            }

            // The generated constructor first hands its context to the AbstractStateMachine
            // constructor, and the state lines run after that. With no matching states, the body
            // is empty.
            string body =
                "    partial class " + machine.Name + " : " + StateMachineNamespace + ".AbstractStateMachine<" + machine.StateEnum + ", " + machine.Context + ">\n" +
                "    {\n" +
                "        public " + machine.Name + "(" + machine.Context + " context) : base(context)\n" +
                "        {\n" +
                entries +
                "        }\n" +
                "    }";

            spc.AddSource(GeneratorHelpers.HintName(machine.HintBase + ".StateMachine"), GeneratorHelpers.Header + GeneratorHelpers.Wrap(machine.Namespace, body));
        }

        private sealed class StateInfo
        {
            public string Namespace;
            public string Name;
            public string FullName;
            public string HintBase;
            public string StateEnum;
            public string Context;
            public bool ManualInherit;
        }

        private sealed class MachineInfo
        {
            public string Namespace;
            public string Name;
            public string HintBase;
            public string StateEnum;
            public string Context;
        }
    }
}
