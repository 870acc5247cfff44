/*
 * Exercises the two endpoint kinds a TransferEngine builds from a relation, a backup folder and a
 * controller, plus the registry that maps an endpoint type name to a factory. Each test builds the
 * engine from a relation whose ends are the same source and works only through FirstEndPoint.
 * Paths take the forms /RAPID/task/module and /HOME/relative path. Backup tests check how module
 * names map to PROGMOD .mod and SYSMOD .sys files, and that access follows file attributes.
 * Controller tests check the connection, grant, execution and mastership rules, and the
 * AccessChange and RapidChange events raised as controller state moves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ABB.Robotics.RobotStudio.Controllers;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Retained;
using Xunit;

namespace ValleTia.Transfer.Tests
{
    /// <summary>
    /// Backup endpoint tests, where the endpoint reads and writes a plain folder laid out as RAPID
    /// task folders and a HOME folder.
    /// </summary>
    public class BackupEndpointTests : HostTest
    {
        [Fact]
        public async Task ListsReadsCreatesWritesAndDeletes()
        {
            var backup = NewFolder("RAPID/T_ROB1/PROGMOD/Main.mod", "RAPID/T_ROB1/SYSMOD/User.sys", "RAPID/T_ROB2/PROGMOD/Other.mod", "HOME/a.txt", "HOME/sub/b.txt");
            // A read-only file on disk shows up as the ReadOnly attribute, and the SYSMOD folder
            // adds System.
            File.SetAttributes(Path.Combine(backup, "RAPID/T_ROB1/SYSMOD/User.sys"), FileAttributes.ReadOnly);
            using (var engine = await TransferEngine.Create(Relation(EndPoint("Backup", backup), EndPoint("Backup", backup))))
            {
                var ep = engine.FirstEndPoint;
                // Under /RAPID the children are task names. Under a task they are bare module
                // names, so Main.mod in PROGMOD and User.sys in SYSMOD both appear without folder
                // or extension.
                Assert.Equal(new[] { "T_ROB1", "T_ROB2" }, (await ep.GetChildren("/RAPID")).OrderBy(n => n));
                Assert.Equal(new[] { "Main", "User" }, (await ep.GetChildren("/RAPID/T_ROB1")).OrderBy(n => n));
                // HOME is listed recursively as paths relative to HOME with "/" separators, so
                // HOME/sub/b.txt is listed as sub/b.txt.
                Assert.Equal(new[] { "a.txt", "sub/b.txt" }, (await ep.GetChildren("/HOME")).OrderBy(n => n));
                // NewFolder wrote "text of " plus the relative path into each file, and that is
                // what comes back for the module.
                Assert.Equal("text of RAPID/T_ROB1/PROGMOD/Main.mod", await ep.GetFileText("/RAPID/T_ROB1/Main"));
                Assert.Equal("text of HOME/sub/b.txt", System.Text.Encoding.UTF8.GetString(await ep.GetFileData("/HOME/sub/b.txt")));
                Assert.Equal(RobModuleAttributes.None, await ep.GetFileAttributes("/RAPID/T_ROB1/Main"));
                Assert.Equal(RobModuleAttributes.System | RobModuleAttributes.ReadOnly, await ep.GetFileAttributes("/RAPID/T_ROB1/User"));

                // A module created with no attributes is written to PROGMOD with the .mod
                // extension.
                await ep.CreateFile("/RAPID/T_ROB1/New", RobModuleAttributes.None);
                await ep.SetFileText("/RAPID/T_ROB1/New", "MODULE New\nENDMODULE");
                Assert.Equal("MODULE New\nENDMODULE", File.ReadAllText(Path.Combine(backup, "RAPID/T_ROB1/PROGMOD/New.mod")));
                Assert.Contains("New", await ep.GetChildren("/RAPID/T_ROB1"));

                // The HOME directory new does not exist yet. Creating the file and then writing
                // bytes produces it under new/.
                await ep.CreateFile("/HOME/new/c.bin", RobModuleAttributes.None);
                await ep.SetFileData("/HOME/new/c.bin", new byte[] { 1, 2 });
                Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(Path.Combine(backup, "HOME/new/c.bin")));

                await ep.DeleteFile("/RAPID/T_ROB1/New");
                await ep.DeleteFile("/HOME/new/c.bin");
                Assert.DoesNotContain("New", await ep.GetChildren("/RAPID/T_ROB1"));
                Assert.False(File.Exists(Path.Combine(backup, "RAPID/T_ROB1/PROGMOD/New.mod")));
                Assert.DoesNotContain("new/c.bin", await ep.GetChildren("/HOME"));

                // Only /RAPID and /HOME are known roots; any other root throws ArgumentException.
                await Assert.ThrowsAsync<ArgumentException>(() => ep.GetChildren("/OTHER"));
            }
        }

        [Fact]
        public async Task AccessFollowsTheFileSystem()
        {
            var backup = NewFolder("RAPID/T_ROB1/SYSMOD/User.sys");
            File.SetAttributes(Path.Combine(backup, "RAPID/T_ROB1/SYSMOD/User.sys"), FileAttributes.ReadOnly);
            using (var engine = await TransferEngine.Create(Relation(EndPoint("Backup", backup), EndPoint("Backup", backup))))
            {
                string reason;
                // The RAPID root of a writable folder is writable, while the read-only module
                // refuses with AccessDenied. /HOME, which this folder lacks, is not readable.
                Assert.True(engine.FirstEndPoint.HasWriteAccess("/RAPID", out reason));
                Assert.False(engine.FirstEndPoint.HasWriteAccess("/RAPID/T_ROB1/User", out reason));
                Assert.Equal(TransferResource.AccessDenied, reason);
                Assert.False(engine.FirstEndPoint.HasReadAccess("/HOME", out reason));
                Assert.Equal(TransferResource.AccessDenied, reason);
            }
        }
    }

    /// <summary>
    /// Controller endpoint tests, which drive the connection made by HostTest.NewController
    /// directly.
    /// </summary>
    public class ControllerEndpointTests : HostTest
    {
        [Fact]
        public async Task ConnectsWhenTheControllerIsAddedAndDisconnectsWhenRemoved()
        {
            var vc = NewController("VC1", ControllerObjectType.VirtualRobot);
            // The module exists before the endpoint sees the controller, so it appears only once
            // the controller is added.
            await vc.RobControllerConnection.Rapid.CreateEmptyModule("T_ROB1", "Main", RobModuleAttributes.None);
            using (var engine = await TransferEngine.Create(Relation(EndPoint("VC", vc.SystemIdString), EndPoint("VC", vc.SystemIdString))))
            {
                var ep = engine.FirstEndPoint;
                var access = new List<string>();
                var rapid = new List<string>();
                ep.AccessChange += access.Add;
                ep.RapidChange += rapid.Add;
                string reason;
                // Until the controller is in ControllerReferences the endpoint is unconnected:
                // reads refuse with AccessNotConnected, and listings come back empty instead of
                // throwing.
                Assert.False(ep.HasReadAccess("/RAPID", out reason));
                Assert.Equal(TransferResource.AccessNotConnected, reason);
                Assert.Empty(await ep.GetChildren("/RAPID"));

                // Adding the controller raises one AccessChange for the root and one RapidChange
                // for /RAPID before the next line runs.
                ControllerManager.ControllerReferences.Add(vc);
                Assert.Equal(new[] { "/" }, access);
                Assert.Equal(new[] { "/RAPID" }, rapid);
                Assert.True(ep.HasReadAccess("/RAPID", out reason));
                Assert.Equal(new[] { "T_ROB1" }, await ep.GetChildren("/RAPID"));

                // Changing a module's text reports that module's full endpoint path.
                await vc.RobControllerConnection.Rapid.SetModuleText("T_ROB1", "Main", "MODULE Main\nENDMODULE");
                Assert.Equal("/RAPID/T_ROB1/Main", rapid.Last());

                // Removing the controller raises a second root AccessChange and another /RAPID
                // change, and the listing returns to empty.
                ControllerManager.ControllerReferences.Remove(vc);
                Assert.Equal(new[] { "/", "/" }, access);
                Assert.Equal("/RAPID", rapid.Last());
                Assert.Empty(await ep.GetChildren("/RAPID"));
            }
        }

        [Fact]
        public async Task ListsReadsWritesCreatesAndDeletes()
        {
            var vc = NewController("VC1", ControllerObjectType.VirtualRobot);
            var conn = vc.RobControllerConnection;
            await conn.Rapid.CreateEmptyModule("T_ROB1", "Main", RobModuleAttributes.None);
            // Files put under (HOME$) on the connection are seen under /HOME through the endpoint.
            await conn.FileTransfer.CreateDirectory("(HOME$)/sub");
            await conn.FileTransfer.PutText("(HOME$)/sub/b.txt", "b");
            await conn.FileTransfer.PutText("(HOME$)/User.sys", "MODULE User(SYSMODULE)\nENDMODULE");
            ControllerManager.ControllerReferences.Add(vc);
            using (var engine = await TransferEngine.Create(Relation(EndPoint("VC", vc.SystemIdString), EndPoint("VC", vc.SystemIdString))))
            {
                var ep = engine.FirstEndPoint;
                Assert.Equal(new[] { "Main" }, await ep.GetChildren("/RAPID/T_ROB1"));
                // Ordinal order puts "U" before "s", which fixes the expected order.
                Assert.Equal(new[] { "User.sys", "sub/b.txt" }, (await ep.GetChildren("/HOME")).OrderBy(n => n, StringComparer.Ordinal));
                Assert.Equal("b", await ep.GetFileText("/HOME/sub/b.txt"));
                // User.sys, whose text is a SYSMODULE header, reports SysModule.
                Assert.Equal(RobModuleAttributes.SysModule, await ep.GetFileAttributes("/HOME/User.sys"));

                // CRLF line ends written through the endpoint are read back from the controller as
                // LF.
                await ep.SetFileText("/RAPID/T_ROB1/Main", "MODULE Main\r\nENDMODULE");
                Assert.Equal("MODULE Main\nENDMODULE", await conn.Rapid.GetModuleText("T_ROB1", "Main"));

                // The attributes passed to CreateFile are kept on the new module.
                await ep.CreateFile("/RAPID/T_ROB1/New", RobModuleAttributes.SysModule);
                Assert.Equal(RobModuleAttributes.SysModule, await ep.GetFileAttributes("/RAPID/T_ROB1/New"));
                await ep.DeleteFile("/RAPID/T_ROB1/New");
                Assert.Equal(new[] { "Main" }, await ep.GetChildren("/RAPID/T_ROB1"));

                // Creating the file makes the missing directories x and y on the controller.
                await ep.CreateFile("/HOME/x/y/c.bin", RobModuleAttributes.None);
                await ep.SetFileData("/HOME/x/y/c.bin", new byte[] { 7 });
                Assert.True(await conn.FileTransfer.DirectoryExists("(HOME$)/x/y"));
                Assert.Equal(new byte[] { 7 }, await ep.GetFileData("/HOME/x/y/c.bin"));
                await ep.DeleteFile("/HOME/x/y/c.bin");
                Assert.DoesNotContain("x/y/c.bin", await ep.GetChildren("/HOME"));
                // A task path is not a module, so asking for its text throws ArgumentException.
                await Assert.ThrowsAsync<ArgumentException>(() => ep.GetFileText("/RAPID/T_ROB1"));
            }
        }

        [Fact]
        public async Task EachAccessRuleGivesItsReasonAndRaisesAccessChange()
        {
            var vc = NewController("VC1", ControllerObjectType.VirtualRobot);
            var conn = vc.RobControllerConnection;
            ControllerManager.ControllerReferences.Add(vc);
            using (var engine = await TransferEngine.Create(Relation(EndPoint("VC", vc.SystemIdString), EndPoint("VC", vc.SystemIdString))))
            {
                var ep = engine.FirstEndPoint;
                var access = new List<string>();
                ep.AccessChange += access.Add;
                string reason;
                // A connected controller in its default state allows RAPID read and write, with an
                // empty reason.
                Assert.True(ep.HasReadAccess("/RAPID/T_ROB1", out reason));
                Assert.True(ep.HasWriteAccess("/RAPID/T_ROB1", out reason));
                Assert.Equal(string.Empty, reason);

                // HOME reads need the UAS_FTP_READ grant and writes need UAS_FTP_WRITE. Each one
                // that is missing gives AccessDenied.
                Assert.False(ep.HasReadAccess("/HOME", out reason));
                Assert.Equal(TransferResource.AccessDenied, reason);
                conn.Grants.Add("UAS_FTP_READ");
                Assert.True(ep.HasReadAccess("/HOME", out reason));
                Assert.False(ep.HasWriteAccess("/HOME", out reason));
                Assert.Equal(TransferResource.AccessDenied, reason);
                conn.Grants.Add("UAS_FTP_WRITE");
                Assert.True(ep.HasWriteAccess("/HOME", out reason));

                // A busy task blocks writes to that task, raises AccessChange for its path, and
                // the reason names the task.
                conn.SetTaskExecutionState("T_ROB1", RobExecutionState.Busy);
                Assert.Equal("/RAPID/T_ROB1", access.Last());
                Assert.False(ep.HasWriteAccess("/RAPID/T_ROB1", out reason));
                Assert.Equal("Execution of task \"T_ROB1\" is in ongoing. Cannot write", reason);
                conn.SetTaskExecutionState("T_ROB1", RobExecutionState.Ready);

                // Under the Mandatory mastership policy, writing is refused with
                // AccessNoMastership.
                conn.Mastership.Policy = RobMastershipPolicy.Mandatory;
                Assert.False(ep.HasWriteAccess("/RAPID/T_ROB1", out reason));
                Assert.Equal(TransferResource.AccessNoMastership, reason);

                // A running controller raises AccessChange for /RAPID. Writes then refuse with
                // AccessExecuting even though the mastership rule still applies, while reads stay
                // allowed.
                conn.SetControllerExecutionState(RobControllerExecutionState.Running);
                Assert.Equal("/RAPID", access.Last());
                Assert.False(ep.HasWriteAccess("/RAPID/T_ROB1", out reason));
                Assert.Equal(TransferResource.AccessExecuting, reason);
                Assert.True(ep.HasReadAccess("/RAPID/T_ROB1", out reason));

                // After disconnecting, AccessNotConnected is the reason given.
                conn.Disconnect();
                Assert.False(ep.HasWriteAccess("/RAPID/T_ROB1", out reason));
                Assert.Equal(TransferResource.AccessNotConnected, reason);
            }
        }

        [Fact]
        public async Task WriteTransactionRunsUnderRapidWriteMastership()
        {
            var vc = NewController("VC1", ControllerObjectType.VirtualRobot);
            // The retained state is read before the transaction, so it can be asked afterwards
            // whether RapidWrite mastership is held.
            var state = vc.RobControllerConnection.GetRetained().State;
            vc.RobControllerConnection.Mastership.Policy = RobMastershipPolicy.Mandatory;
            ControllerManager.ControllerReferences.Add(vc);
            using (var engine = await TransferEngine.Create(Relation(EndPoint("VC", vc.SystemIdString), EndPoint("VC", vc.SystemIdString))))
            {
                var access = new List<string>();
                engine.FirstEndPoint.AccessChange += access.Add;
                // Inside the transaction RapidWrite mastership is held and writes pass despite the
                // Mandatory policy. Afterwards the mastership is gone, and two root AccessChange
                // events have been raised.
                var result = await engine.FirstEndPoint.WriteTransaction(() =>
                {
                    string reason;
                    return Task.FromResult(state.HasMaster(RobMastershipResource.RapidWrite) && engine.FirstEndPoint.HasWriteAccess("/RAPID/T_ROB1", out reason));
                });
                Assert.True(result);
                Assert.False(state.HasMaster(RobMastershipResource.RapidWrite));
                Assert.Equal(new[] { "/", "/" }, access);
            }
        }
    }

    public class EndpointRegistryTests : HostTest
    {
        [Fact]
        public async Task CreateUsesTheRegisteredFactoryAndRefusesAnUnknownType()
        {
            var backup = NewFolder("RAPID/T_ROB1/PROGMOD/Main.mod");
            var made = 0;
            // A factory registered under a new type name is used for that endpoint. The counter
            // shows it ran once, only for the "Folder" end.
            TransferEngine.RegisterEndpointFactory("Folder", () => { made++; return new TransferBackupEndpoint(); });
            using (var engine = await TransferEngine.Create(Relation(EndPoint("Folder", backup), EndPoint("Backup", backup))))
            {
                Assert.Equal(1, made);
                Assert.Equal(new[] { "Main" }, await engine.FirstEndPoint.GetChildren("/RAPID/T_ROB1"));
            }
            // A type with no registered factory makes Create fail with KeyNotFoundException.
            await Assert.ThrowsAsync<KeyNotFoundException>(() => TransferEngine.Create(Relation(EndPoint("Unknown", backup), EndPoint("Backup", backup))));
        }
    }
}
