// Stand-in for the XenServer SDK: the calls XenExec makes, sent as JSON-RPC to the host.
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace XenAPI
{
    public enum API_Version { API_1_3 }

    public enum task_status_type { pending, success, failure, cancelling, cancelled }

    public class XenRef<T>
    {
    public string opaque_ref;
    }

    public class Session
    {
    public string Url;
    public string uuid;
    HttpClient client = new HttpClient();

    public Session(string host, int port)
    {
        Url = "http://" + host + ":" + port;
    }

    internal JsonElement Call(string method, params string[] args)
    {
        object request = new { jsonrpc = "2.0", method = method, @params = uuid == null ? args : args.Prepend(uuid), id = 1 };
        JsonElement reply = client.PostAsJsonAsync(Url + "/jsonrpc", request).Result.Content.ReadFromJsonAsync<JsonElement>().Result;
        if (reply.TryGetProperty("error", out JsonElement error))
            throw new Exception(error.GetProperty("message").GetString());
        return reply.GetProperty("result");
    }

    /// <summary>
    /// The version argument is ignored in this stub, whereas the SDK passes it to the host at
    /// login.
    /// </summary>
    public void login_with_password(string username, string password, API_Version version)
    {
        uuid = Call("session.login_with_password", username, password).GetString();
    }

    public void logout()
    {
        Call("session.logout");
    }
    }

    public class VM
    {
    public string uuid;

    public static XenRef<VM> get_by_uuid(Session session, string uuid)
    {
        return new XenRef<VM> { opaque_ref = session.Call("VM.get_by_uuid", uuid).GetString() };
    }

    public static VM get_record(Session session, XenRef<VM> vm)
    {
        // Only the uuid field is filled in this stub, whereas the SDK's record carries all of the
        // VM's fields.
        return new VM { uuid = session.Call("VM.get_record", vm.opaque_ref).GetProperty("uuid").GetString() };
    }
    }

    public class Task
    {
    public task_status_type status;
    public string[] error_info;

    public static XenRef<Task> create(Session session, string label, string description)
    {
        return new XenRef<Task> { opaque_ref = session.Call("task.create", label, description).GetString() };
    }

    public static Task get_record(Session session, XenRef<Task> task)
    {
        JsonElement record = session.Call("task.get_record", task.opaque_ref);
        return new Task { status = Enum.Parse<task_status_type>(record.GetProperty("status").GetString()), error_info = record.GetProperty("error_info").Deserialize<string[]>() };
    }

    public static void destroy(Session session, XenRef<Task> task)
    {
        session.Call("task.destroy", task.opaque_ref);
    }
    }
}
