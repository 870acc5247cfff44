/*
 * Calls the engine's private GetDataDeclarations through reflection on a parsed module. It checks
 * that each data declaration is keyed by type and name, for example "num count" and "tooldata
 * tool1", whether it is VAR or PERS, and that the routine is left out. The backup engine exists
 * only to supply an instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ActiproSoftware.Text.Parsing;
using RobotStudio.Services.Rapid.Language;
using Xunit;

namespace ValleTia.Transfer.Tests
{
    public class EngineTests : HostTest
    {
        [Fact]
        public async Task KeepsEachDataDeclarationOfAModule()
        {
            var backup = NewFolder("RAPID/T_ROB1/PROGMOD/Main.mod");
            using (var engine = await TransferEngine.Create(Relation(EndPoint("Backup", backup), EndPoint("Backup", backup))))
            {
                var parsed = await RapidParser.ParseModuleText("MODULE Main\n  VAR num count := 1;\n  PERS tooldata tool1 := [TRUE];\n  PROC main()\n  ENDPROC\nENDMODULE");
                var declarations = (Dictionary<string, IAstNode>)typeof(TransferEngine).GetMethod("GetDataDeclarations", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(engine, new object[] { parsed });
                Assert.Equal(new[] { "num count", "tooldata tool1" }, declarations.Keys.OrderBy(k => k));
            }
        }
    }
}
