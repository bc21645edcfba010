/*
 * Logs into a XenAPI host and, for the export action, downloads a VM's export over HTTP into a
 * local file, recording the outcome in a log file. Main reads positional arguments, opens a
 * session on port 80, calls ExportarVM and then logs out. ExportarVM ties the download to a server
 * task so that, once the transfer ends, the task's final status can be written to the log before
 * the task is destroyed.
 */
using System;
using System.IO;
using System.Net;
using XenAPI;
using System.Text;

namespace XenExecAPP
{
    class XenExec
    {
    #region Main 
    static void Main(string[] args)
    {
        // Registering this provider lets Encoding.GetEncoding(437), used for the log file in
        // ExportarVM, resolve that code page on .NET Core and later.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        string Host;
        int Port = 80;
        /*-----------------------------------------------------------------------
         * En este main se recogen los valores pasados a la funcion de la APP.
         * 
         * */
        if (args.Length >= 7)
        {
            // Only the first seven arguments are read and any extras are ignored. With fewer than
            // seven, the message below is printed and no connection is made.
            Host = args[0];//IP de la maquina a conectarse
            string password;
            string user;
            string accion;
            string VM;
            string exportFile;
            string log;
            user = args[1];//Usuario
            password = args[2];//Password
            accion = args[3];//Accion si exportar o importar
            VM = args[4];//UUID de la maquina on se realiza la accion
            exportFile = args[5];//Fichero a importar o se realizara la exportación

            log = args[6];//Fichero para el log

            try
            {
                Session session = new Session(Host, Port);
                session.login_with_password(user, password, API_Version.API_1_3);
                
                // Any other action string just logs in and out again without doing anything.
                if (accion == "Exportar")
                {
                    ExportarVM(session, VM, exportFile, log);
                }
                session.logout();
                }
                catch (Exception e)
                {
                    Console.WriteLine("No se ha podido conectar");
                    Console.WriteLine(e.Message);
                    // Any exception from the login or from ExportarVM, for example an unknown VM
                    // uuid, ends up here and makes the process exit with code 1.
                    Environment.ExitCode = 1;
                }
        }
        else
        {
            Console.WriteLine("La aplicación ha de ejecutarse desde Xen Backup.");
        }
        // conectamos con el servidor y lanzamos la accion comprobando que todos los parametros sean correctos

    }

    #endregion
    #region func ExportarVM
    private static void ExportarVM(Session session, string vmUUID, string Nombre_fichero, string Salida)
    {

        XenRef<Task> task;
        XenRef<VM> vm = VM.get_by_uuid(session, vmUUID);
        VM vmRecord = VM.get_record(session, vm);

        task = Task.create(session, "Xen Backup", string.Format("Xen Backup Exporting {0}", vmUUID));


        UriBuilder exportUrl = new UriBuilder(session.Url);
        exportUrl.Path = "export";
        // The task reference in the query ties the export to the task created above, and that
        // task's status is read after the download.
        exportUrl.Query = string.Format("session_id={0}&uuid={1}&task_id={2}", Uri.EscapeDataString(session.uuid),
            Uri.EscapeDataString(vmRecord.uuid),
            Uri.EscapeDataString(task.opaque_ref));

        // Log file 
        using StreamWriter log = new StreamWriter(Salida, false, Encoding.GetEncoding(437));
        //Exportation via HTTP
        WebClient webClient = new WebClient();
        webClient.Headers.Add("user-agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; .NET CLR 1.0.3705;)");
        try
        {
            // This call blocks until the whole export has been written to the target file.
            // Download errors are caught below and logged, and execution still goes on to the task
            // status check.
            webClient.DownloadFile(exportUrl.Uri.ToString(), Nombre_fichero); //Nombre del fichero a exportar
        }
        catch (WebException webException)
        {
            log.WriteLine("Failure");
            log.WriteLine(webException.Message);
            if (webException.InnerException != null)
                log.WriteLine(webException.InnerException.Message);
                            
        }
        catch (NotSupportedException notSupportedException)
        {
            log.WriteLine("Failure");
            log.WriteLine(notSupportedException.Message);
        }
        
        // Task status
        Task taskRecord = Task.get_record(session, task);
        // Because the status is read after the download, a failed export can write "Failure"
        // twice: once for the exception and once for the task.
        switch (taskRecord.status)
        {
            case task_status_type.success:
                log.WriteLine("Export succeeded");
                break;
            case task_status_type.failure:
                log.WriteLine("Failure");
                foreach (string e in taskRecord.error_info)
                    log.WriteLine(e);
                break;
            case task_status_type.cancelled:
                log.WriteLine("Cancelled by user");
                break;
            case task_status_type.cancelling:
                log.WriteLine("Cancelled by user");
                break;
            // A task that is still pending writes nothing to the log.
            case task_status_type.pending:
                break;
            default:
                log.WriteLine("Unknown");
                foreach (string e in taskRecord.error_info)
                    log.WriteLine(e);
                break;
        }
        // The task is destroyed only after its status has been logged.
        Task.destroy(session, task);
        log.Close();
    }
    #endregion
    
    }

}
