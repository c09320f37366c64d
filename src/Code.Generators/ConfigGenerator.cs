/*
 * Generates two partial classes from classes marked with the Config attribute.
 * ConfigLocator.LoadConfigs registers each config type in one of two dictionaries, and
 * ConfigReferences gets one public field per config. Both outputs read the same collected
 * ConfigInfo list through the same Sort, so each field named after a config lines up with the
 * registration that reads _configReferences.<Name>. Each file is produced only when the compiled
 * assembly defines its target type, independently of the other.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Code.Generators
{
    [Generator]
    public sealed class ConfigGenerator : IIncrementalGenerator
    {
        private const string ConfigAttribute = GeneratorHelpers.AttributesNamespace + ".Config";
        private const string LocatorType = "Code.Infrastructure.Configs.ConfigLocator";
        private const string ReferencesType = "Code.Infrastructure.Configs.ConfigReferences";

        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            var configs = context.SyntaxProvider
                .CreateSyntaxProvider(
                    static (node, _) => node is ClassDeclarationSyntax cds && cds.AttributeLists.Count > 0,
                    static (ctx, ct) => ReadConfig(ctx, ct))
                .Where(static c => c != null)
                .Collect();

            // The two flags are separate, so ConfigLocator.g.cs and ConfigReferences.g.cs are
            // generated on their own. A project defining only one of the two types gets only that
            // file.
            IncrementalValueProvider<bool> hasLocator = context.CompilationProvider
                .Select(static (c, _) => c.Assembly.GetTypeByMetadataName(LocatorType) != null);
            IncrementalValueProvider<bool> hasReferences = context.CompilationProvider
                .Select(static (c, _) => c.Assembly.GetTypeByMetadataName(ReferencesType) != null);

            context.RegisterSourceOutput(configs.Combine(hasLocator), static (spc, pair) =>
            {
                if (pair.Right)
                    EmitLocator(spc, pair.Left);
            });

            context.RegisterSourceOutput(configs.Combine(hasReferences), static (spc, pair) =>
            {
                if (pair.Right)
                    EmitReferences(spc, pair.Left);
            });
        }

        private static ConfigInfo ReadConfig(GeneratorSyntaxContext ctx, System.Threading.CancellationToken ct)
        {
            if (ctx.SemanticModel.GetDeclaredSymbol(ctx.Node, ct) is not INamedTypeSymbol symbol)
                return null;
            var attr = GeneratorHelpers.FindAttribute(symbol, ConfigAttribute);
            if (attr == null)
                return null;

            // Name is the simple class name, and it becomes a field name in ConfigReferences.
            // FullName is used inside typeof. Multiple comes from GeneratorHelpers.BoolArg, given
            // index 1 and the name Multiple.
            return new ConfigInfo
            {
                Name = symbol.Name,
                FullName = GeneratorHelpers.FullyQualifiedName(symbol),
                Multiple = GeneratorHelpers.BoolArg(attr, 1, "Multiple"),
            };
        }

        private static ImmutableArray<ConfigInfo> Sort(ImmutableArray<ConfigInfo> configs)
        {
            // Sorts descending by simple name, then ascending by full name to break ties; configs
            // named Audio and Level come out as Level, then Audio. Both emitters call this, so
            // their outputs list configs in the same order.
            return configs.OrderByDescending(c => c.Name, StringComparer.Ordinal)
                          .ThenBy(c => c.FullName, StringComparer.Ordinal)
                          .ToImmutableArray();
        }

        private static void EmitLocator(SourceProductionContext spc, ImmutableArray<ConfigInfo> configs)
        {
            var entries = new StringBuilder();
            foreach (var c in Sort(configs))
            {
                // Multiple configs go to _multipleConfigReferences and pair with a string field.
                // Single configs go to _singleConfigReferences and pair with an AssetReference
                // field, matching the type choice in EmitReferences.
                string dictionary = c.Multiple ? "_multipleConfigReferences" : "_singleConfigReferences";
                entries.Append("            " + dictionary + ".Add(typeof(" + c.FullName + "), _configReferences." + c.Name + ");\n");
            }

            string body =
                "    public partial class ConfigLocator\n" +
                "    {\n" +
                "        partial void LoadConfigs()\n" +
                "        {\n" +
                entries +
                "        }\n" +
                "    }";

            // The hint name is fixed, so every config lands in this one file.
            spc.AddSource("ConfigLocator.g.cs", GeneratorHelpers.Header + GeneratorHelpers.Wrap("Code.Infrastructure.Configs", body));
        }

        private static void EmitReferences(SourceProductionContext spc, ImmutableArray<ConfigInfo> configs)
        {
            var fields = new StringBuilder();
            foreach (var c in Sort(configs))
            {
                string fieldType = c.Multiple ? "string" : "global::UnityEngine.AddressableAssets.AssetReference";
                fields.Append("        public " + fieldType + " " + c.Name + ";\n");
            }

            string body =
                "    public partial class ConfigReferences\n" +
                "    {\n" +
                fields +
                "    }";

            spc.AddSource("ConfigReferences.g.cs", GeneratorHelpers.Header + GeneratorHelpers.Wrap("Code.Infrastructure.Configs", body));
        }

        private sealed class ConfigInfo
        {
            public string Name;
            public string FullName;
            public bool Multiple;
        }
    }
}
