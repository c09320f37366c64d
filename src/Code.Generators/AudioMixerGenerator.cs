/*
 * Generates the body of AudioService.InitializeMixer from enums marked with the AudioMixerEnum
 * attribute. Each marked enum is reduced to its name and member names, all are collected into one
 * array, and a single AudioMixer.g.cs is written only when the assembly being compiled defines
 * Code.Infrastructure.Audio.AudioService itself.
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
    public sealed class AudioMixerGenerator : IIncrementalGenerator
    {
        private const string AudioMixerEnumAttribute = GeneratorHelpers.AttributesNamespace + ".AudioMixerEnum";
        private const string AudioServiceType = "Code.Infrastructure.Audio.AudioService";

        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            // The predicate is only a cheap syntax filter for enums with any attribute list. The
            // real attribute check needs the semantic model, so it happens in ReadEnum, which
            // returns null for rejects that Where then drops.
            var enums = context.SyntaxProvider
                .CreateSyntaxProvider(
                    static (node, _) => node is EnumDeclarationSyntax e && e.AttributeLists.Count > 0,
                    static (ctx, ct) => ReadEnum(ctx, ct))
                .Where(static e => e != null)
                .Collect();

            // This looks only in the assembly being compiled, not in references. A project without
            // its own AudioService gets no output, even when it has marked enums.
            IncrementalValueProvider<bool> hasService = context.CompilationProvider
                .Select(static (c, _) => c.Assembly.GetTypeByMetadataName(AudioServiceType) != null);

            context.RegisterSourceOutput(enums.Combine(hasService), static (spc, pair) =>
            {
                if (pair.Right)
                    Emit(spc, pair.Left);
            });
        }

        private static EnumInfo ReadEnum(GeneratorSyntaxContext ctx, System.Threading.CancellationToken ct)
        {
            if (ctx.SemanticModel.GetDeclaredSymbol(ctx.Node, ct) is not INamedTypeSymbol symbol)
                return null;
            if (symbol.TypeKind != TypeKind.Enum)
                return null;
            if (GeneratorHelpers.FindAttribute(symbol, AudioMixerEnumAttribute) == null)
                return null;

            var info = new EnumInfo { FullName = GeneratorHelpers.FullyQualifiedName(symbol) };
            info.Members = symbol.GetMembers()
                                 .OfType<IFieldSymbol>()
                                 .Where(f => f.HasConstantValue)
                                 .Select(f => f.Name)
                                 .ToArray();
            return info;
        }

        private static void Emit(SourceProductionContext spc, ImmutableArray<EnumInfo> enums)
        {
            var entries = new StringBuilder();
            // Ordering by fully qualified name keeps the emitted lines the same whatever order the
            // declarations were found in. With no marked enums, the method is still emitted with
            // an empty body.
            foreach (var e in enums.OrderBy(e => e.FullName, StringComparer.Ordinal))
            {
                foreach (var member in e.Members)
                {
                    // For member Music of enum Sounds this writes
                    // _audioMixerGroups.Add(Sounds.Music, _mixer.FindMatchingGroups("Music")[0]).
                    // The member name serves both as the key's value and as the group name, and
                    // only element 0 of the result is kept.
                    entries.Append("            _audioMixerGroups.Add(" + e.FullName + "." + member + ", _mixer.FindMatchingGroups(\"" + member + "\")[0]);\n");
                }
            }

            string body =
                "    public partial class AudioService\n" +
                "    {\n" +
                "        private partial void InitializeMixer()\n" +
                "        {\n" +
                entries +
                "        }\n" +
                "    }";

            spc.AddSource("AudioMixer.g.cs", GeneratorHelpers.Header + GeneratorHelpers.Wrap("Code.Infrastructure.Audio", body));
        }

        private sealed class EnumInfo
        {
            public string FullName;
            public string[] Members;
        }
    }
}
