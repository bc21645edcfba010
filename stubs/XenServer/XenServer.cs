// Stand-in for a XenServer host: each file in the VM folder is a VM, named by its uuid.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;

namespace XenServerAPP
{
    class XenServer
    {
    static string folder, user, password;
    static HashSet<string> sessions = new HashSet<string>();
    // A task's status, then its error_info.
    static Dictionary<string, string[]> tasks = new Dictionary<string, string[]>();

    static void Main(string[] args)
    {
        folder = args[0];
        user = args[1];
        password = args[2];
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:80/");
        listener.Start();
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            if (context.Request.Url.AbsolutePath == "/export")
                Export(context.Request, context.Response);
            else
            {
                JsonElement call = JsonDocument.Parse(context.Request.InputStream).RootElement;
                object reply;
                try
                {
                    reply = new { result = Call(call.GetProperty("method").GetString(), call.GetProperty("params").Deserialize<string[]>()) };
                }
                catch (Exception e)
                {
                    reply = new { error = new { code = 1, message = e.Message } };
                }
                JsonSerializer.Serialize(context.Response.OutputStream, reply);
            }
            context.Response.Close();
        }
    }

    static object Call(string method, string[] args)
    {
        if (method == "session.login_with_password")
        {
            if (args[0] != user || args[1] != password)
                throw new Exception("SESSION_AUTHENTICATION_FAILED");
            string session = Guid.NewGuid().ToString();
            sessions.Add(session);
            return session;
        }
        // Calls after login are not checked against sessions in this stub, whereas a real host
        // rejects an unknown session with SESSION_INVALID.
        switch (method)
        {
            case "session.logout":
                return sessions.Remove(args[0]);
            case "VM.get_by_uuid":
                // The uuid itself is returned as the VM reference here, unlike a real host, which
                // returns an OpaqueRef string.
                return File.Exists(Path.Combine(folder, args[1])) ? args[1] : throw new Exception("UUID_INVALID");
            case "VM.get_record":
                return new { uuid = args[1] };
            case "task.create":
                string task = Guid.NewGuid().ToString();
                tasks[task] = new string[] { "pending" };
                return task;
            case "task.get_record":
                return new { status = tasks[args[1]][0], error_info = tasks[args[1]].Skip(1) };
            case "task.destroy":
                return tasks.Remove(args[1]);
        }
        throw new Exception("MESSAGE_METHOD_UNKNOWN");
    }

    static void Export(HttpListenerRequest request, HttpListenerResponse response)
    {
        string file = Path.Combine(folder, request.QueryString["uuid"]);
        string reason = !sessions.Contains(request.QueryString["session_id"]) ? "SESSION_INVALID" : File.Exists(file) ? null : "UUID_INVALID";
        if (reason == null)
        {
            using (FileStream vm = File.OpenRead(file))
                vm.CopyTo(response.OutputStream);
        }
        else
            response.StatusCode = 404;
        tasks[request.QueryString["task_id"]] = reason == null ? new string[] { "success" } : new string[] { "failure", reason };
    }
    }
}
