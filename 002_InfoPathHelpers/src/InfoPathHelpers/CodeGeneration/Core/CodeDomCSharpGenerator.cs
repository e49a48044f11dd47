/*
 * Base class for the code generators; GenerateOutputFile writes a CodeDom compile unit to a C#
 * file and overwrites any file already there.
 */
using System.CodeDom;
using System.CodeDom.Compiler;
using System.IO;
using System.Windows.Forms;

namespace InfoPathHelpers.CodeGeneration.Core
{
    public abstract class CodeDomCSharpGenerator
    {
        protected static void GenerateOutputFile(string fileName, CodeCompileUnit targetUnit)
        {
            var codeProvider = CodeDomProvider.CreateProvider(@"CSharp");
            // The C bracing style puts each opening brace on its own line.
            var options = new CodeGeneratorOptions {BracingStyle = "C"};
            using (var writer = new StreamWriter(fileName))
                codeProvider.GenerateCodeFromCompileUnit(targetUnit,
                                                         writer, options);
        }
    }
}
