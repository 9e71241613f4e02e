/*
 * Checks ControlTask.CreateScript, which takes a SaveAsScriptReq carrying an immediate task's
 * request and writes a script and an input XML file into the test folder. Script wraps the escaped
 * request, a user and a scriptObj element into one request, and ScriptObject describes a script
 * named backup for client 2.
 */
using System.IO;
using System.Security;
using TMMsgMsg;
using Xunit;

namespace EvTaskMgrManaged.Tests
{
    public class ScriptTests : TestHost
    {
        private string Script(string scriptObj, int userId = 1)
        {
            // SecurityElement.Escape turns the request's quotes and angle brackets into entities
            // so that it fits inside the xmlReq attribute.
            string xml = $"<SaveAsScriptReq localeId=\"0\" xmlReq=\"{SecurityElement.Escape(ImmediateTask())}\"><user userId=\"{userId}\" />{scriptObj}</SaveAsScriptReq>";
            return new ControlTask().CreateScript(Read<SaveAsScriptReq>(xml));
        }

        private string ScriptObject(string extra = "") =>
            $"<scriptObj clientId=\"2\" path=\"{Path.Combine(Folder, "backup")}\" mode=\"EV_RUNMODE_EXECUTE\" bUnix=\"true\" overWrite=\"0\" {extra}/>";

        [Fact]
        public void CreateScript_WritesTheRequestWithNamesForTheClient()
        {
            // The reply holds task id 0. Both written files name client1, the client the request
            // gives only as id 2.
            Assert.Equal(0, Read<CreateTaskResp>(Script(ScriptObject())).taskId);

            string script = File.ReadAllText(Path.Combine(Folder, "backup"));
            Assert.Contains("client1", script);
            Assert.Contains("execute mode, Unix", script);
            string input = File.ReadAllText(Path.Combine(Folder, "backup_input.xml"));
            var request = Read<CreateTaskReq>(input);
            Assert.Equal(InitFromType.JAVASCRIPT, request.taskInfo.task.initiatedFrom);
            Assert.Equal("client1", request.taskInfo.associations[0].clientName);
        }

        [Fact]
        public void Mistakes_AreAnsweredWithTheCodesError()
        {
            var sso = Read<GenericResp>(Script(ScriptObject("userCreation=\"EV_SAVEASSCRIPT_SECURECLOGIN\" ")));
            Assert.Equal(587204032, sso.errorCode);
            Assert.Contains("Single Sign on", sso.errorMessage);

            // The first call writes backup. Repeating it with overWrite 0 is then refused as an
            // existing script.
            Script(ScriptObject());
            Assert.Equal((int)EvExternalCppSharp.EvWeb_Error_t.EvWebError_ScriptExists, Read<GenericResp>(Script(ScriptObject())).errorCode);

            // Under user 9 the request fails, and no file is written at the new path.
            Assert.Equal(587204594, Read<GenericResp>(Script(ScriptObject().Replace("backup", "other"), userId: 9)).errorCode);
            Assert.False(File.Exists(Path.Combine(Folder, "other")));
        }
    }
}
