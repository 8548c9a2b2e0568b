/*
 * Builds and runs the self-hosted HTTP endpoint for PosService. The constructor finds the BLL and
 * Model assemblies that PosService dispatches into, sets up a streamed, unsecured WebHttpBinding
 * with throttling, and picks a hosting mode from the OS version. On version 6.0 or later, Start
 * runs the host on a dedicated polling thread, and Close only clears a flag that the thread
 * notices before closing and disposing the host itself. On older systems, Start and Close open and
 * close the host directly. mOnStarted reports both the running state, through the host's Opened
 * event, and startup failures.
 */
using PosServer.BLL;
using PosServer.Model;
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Threading;

namespace PosServer.Service
{
    public class WCFService
    {
        public delegate void delegateDevice(string devId, string devName, string branchNo, string posId);
        public delegate void delegateWriteLog(string log);

        /// <summary>
        /// Created once in the constructor; in thread mode RunService closes and disposes it after
        /// shutdown.
        /// </summary>
        private WebServiceHost mHost;
        private const int SleepTime = 100;
        private Thread _thread;
        /// <summary>
        /// Set true by RunService and cleared by Close; the loop checks it every SleepTime
        /// milliseconds.
        /// </summary>
        private Boolean _isRunning;
        public static delegateDevice mOnDevcice { get; set; }
        public delegateWriteLog mOnWriteLog { get; set; }
        public delegateWriteLog mOnStarted { get; set; }
        /// <summary>
        /// Always overwritten by the constructor's OS-version check.
        /// </summary>
        private bool _useThreadHost = true;
       
        public WCFService(int serverPort)
        {
            // Instantiating DefaultRequest makes its defining assembly load before the scan below,
            // which only sees assemblies already loaded.
            DefaultRequest defreq = new DefaultRequest();
            foreach (var asse in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Module file names are compared case-insensitively; if either DLL is not yet
                // loaded, the matching PosService field keeps its previous value.
                if (asse.ManifestModule.Name.Equals("PosServer.Model.dll", StringComparison.CurrentCultureIgnoreCase))
                    PosService.mAssemblyModel = asse;
                if (asse.ManifestModule.Name.Equals("PosServer.BLL.dll", StringComparison.CurrentCultureIgnoreCase))
                    PosService.mAssemblyBLL = asse;
            }

            // Binds every local address on serverPort; the endpoint is added with an empty
            // relative address, so the routes sit directly under /pos.
            Uri baseaddress = new Uri("http://0.0.0.0:" + serverPort + "/pos");
            mHost = new WebServiceHost(typeof(PosService), new Uri[] { baseaddress });
            WebHttpBinding service1Binding1 = new WebHttpBinding();

            service1Binding1.Security.Mode = WebHttpSecurityMode.None;
            // Maximum sizes and Streamed transfer let large bodies through, though PosService
            // still reads each body fully into memory.
            service1Binding1.MaxReceivedMessageSize = Int32.MaxValue;
            service1Binding1.MaxBufferSize = Int32.MaxValue;
            service1Binding1.MaxBufferPoolSize = Int32.MaxValue;
            service1Binding1.TransferMode = TransferMode.Streamed;
            mHost.AddServiceEndpoint(typeof(IService), service1Binding1, "");
            ServiceThrottlingBehavior throttle = new ServiceThrottlingBehavior();
            throttle.MaxConcurrentCalls = 600;
            throttle.MaxConcurrentInstances = 1200;
            throttle.MaxConcurrentSessions = 600;
            mHost.Description.Behaviors.Add(throttle);
            if (AppContext.IsDebug)
            {
                // Reuses any existing metadata behavior instead of adding a second one, since the
                // behavior collection allows only one per type.
                ServiceMetadataBehavior metadataBehavior = mHost.Description.Behaviors.Find<ServiceMetadataBehavior>();
                if (metadataBehavior == null)
                {
                    metadataBehavior = new ServiceMetadataBehavior();
                    metadataBehavior.HttpGetEnabled = true;
                    mHost.Description.Behaviors.Add(metadataBehavior);
                }
                else
                {
                    metadataBehavior.HttpGetEnabled = true;
                }
            }



            if (AppContext.IsDebug)
            {


                // 列出所有服务终结点
                int count = 0;
                foreach (var endpoint in this.mHost.Description.Endpoints)
                {
                    GLog.WriteLog2(string.Format("Endpoint {0}", ++count));
                    GLog.WriteLog2(string.Format("\tAddress: {0}\n\tBinding: {1}\n\tContract: {2}",
                        endpoint.Address, endpoint.Binding, endpoint.Contract.Name));
                }
            }


            // Opened fires in both hosting modes, so mOnStarted gets the running message once Open
            // succeeds.
            mHost.Opened += delegate
            {
                if (mOnStarted != null)
                    mOnStarted("服务运行中!");
            };


            // Created here but started only by Start in thread mode.
            _thread = new Thread(RunService);
            GLog.WriteLog2("注册 _thread = new Thread(RunService);");
            Version Win2008Version = new Version("6.0.0.0");
            Version currSystemVersion = System.Environment.OSVersion.Version;
            GLog.WriteLog2("当前系统版本是：" + currSystemVersion.ToString());
            // Example: version 6.1 compares as greater than 6.0, so the thread host is used;
            // version 5.1 uses direct Open in Start.
            if (currSystemVersion.CompareTo(Win2008Version) >= 0)
            {
                _useThreadHost = true;
                GLog.WriteLog2("系统是2008或以上");
            }
            else
            {
                _useThreadHost = false;
                GLog.WriteLog2("系统是2008以下");
            }

        }

        public void Start()
        {
            if (_useThreadHost)
            {
                GLog.WriteLog2("Start() 线程承载,_isRunning:" + this._isRunning.ToString());
                // RunService sets _isRunning only once the thread runs, so this check guards calls
                // made after the service is already up.
                if (!_isRunning)
                {
                    GLog.WriteLog2("Start() _thread.Start()");
                    _thread.Start();
                }
            }
            else
            {
                GLog.WriteLog2("Start() winform承载 ");
                try
                {
                    mHost.Open();
                }
                catch (Exception ex)
                {
                    // Failure is reported through mOnStarted and then rethrown to the caller.
                    mOnStarted("服务启动失败:" + ex.Message);
                    GLog.WriteLog2("服务启动失败:" + ex.ToString());
                    throw ex;
                }
            }
        }

        public void Close()
        {
            GLog.WriteLog2("wcfservice Close");
            if (_useThreadHost)
            {
                GLog.WriteLog2("wcfservice Close 线程上停止WCF");
                // In thread mode Close only clears the flag. RunService sees it within about 100
                // ms and closes the host, so Close returns before the host has actually stopped.
                lock (this)
                {
                    _isRunning = false;
                }
            }
            else
            {
                GLog.WriteLog2("wcfservice Close winform上停止WCF");
                try
                {
                    if (mHost != null)
                        mHost.Close();
                    // Cleared so a later Close skips closing the host.
                    mHost = null;
                }
                catch (Exception mhostex)
                {
                    GLog.WriteLog2("wcfservice Close mHost.Close();时异常：" + mhostex.Message);
                }
            }
        }

        private void RunService()
        {
            try
            {
                _isRunning = true;
                this.mHost.Open();
                GLog.WriteLog2("RunService mHost.Open();");
                // The host serves requests on its own threads; this loop only keeps the hosting
                // thread alive until Close clears the flag.
                while (_isRunning)
                {
                    Thread.Sleep(SleepTime);
                }
                this.mHost.Close();
                GLog.WriteLog2("RunService mHost.Close();");
                ((IDisposable)this.mHost).Dispose();
                GLog.WriteLog2("RunService mHost Dispose;");
            }
            catch (Exception ex)
            {
                // Startup or shutdown failures are reported, then the host is closed on a
                // best-effort basis, with only the message logged if that close fails too.
                mOnStarted("服务启动失败:" + ex.Message);
                GLog.WriteLog2("RunService 异常;" + ex.ToString());
                try
                {
                    if (mHost != null)
                        mHost.Close();
                }
                catch (Exception ex1)
                {
                    GLog.WriteLog2("mHost.Close();异常" + ex1.Message);
                }
            }
        }
    }
}
