/*
 * Lets callers run methods of services hosted in another AppDomain or another process through .NET
 * Remoting, passing arguments and results as JSON strings. An Init method must run first: the
 * domain overloads set RemoteDomain, either by building a domain and running an executable in it
 * or by taking one from CommonFuncs, and Exc then lazily creates an Excutor inside that domain.
 * The process overloads register an IPC channel exposing an Excutor singleton and connect a proxy
 * to config.url. RemoteExcute turns each argument into JSON, sends the simple type name of H and
 * the method name to the executor, and parses any returned JSON into R.
 */
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Security.AccessControl;
using System.Security.Policy;
using System.Security.Principal;

namespace PublicSphere
{
    public class CrossDomain 
    {
        /// <summary>
        /// The first Init call of any overload wins; every later call is a no-op, so the mode
        /// cannot be switched afterwards.
        /// </summary>
        public static Boolean Inited { get; private set; } = false;
        private static AppDomain RemoteDomain { get; set; } = null;
        public static CrossMode Mode { get; private set; }

        /// <summary>
        /// Process mode assigns this directly; domain mode leaves it null until Exc first creates
        /// the executor.
        /// </summary>
        private static IExcutor exc;

        private static IExcutor Exc
        {
            get
            {
                // The executor is created once and then reused; before any Init, or in process
                // mode before connecting, Exc simply returns whatever exc holds, possibly null.
                if (exc == null && RemoteDomain != null)
                {
                    exc = (IExcutor)RemoteDomain.CreateInstanceAndUnwrap(typeof(Excutor).Assembly.FullName, typeof(Excutor).FullName);
                }
                return exc;
            }
        }

        #region 用于初始化服务器
        public static void InitServer(string basePath, String executeFileName, String domainName = "")
        {
            if (!Inited)
            {
                // Inited is set before the domain is built, so if creation or execution below
                // throws, later InitServer calls still do nothing.
                Inited = true;
                Mode = CrossMode.Domain;
                AppDomainSetup setup = new AppDomainSetup
                {
                    LoaderOptimization = LoaderOptimization.MultiDomain, //指定多AppDomains
                    PrivateBinPath = basePath, //设置搜索域目录的子目录，多个子路径使用分号间隔
                    ApplicationBase = basePath  //域的应用程序基目录
                };
                // The executable path is taken relative to basePath, e.g. basePath "bin" and
                // "Host.exe" give "bin\Host.exe", and its config file is used only if
                // "bin\Host.exe.config" exists.
                executeFileName = System.IO.Path.Combine(basePath, executeFileName);
                var configFile = $"{executeFileName}.config";
                if (System.IO.File.Exists(configFile))
                {
                    setup.ConfigurationFile = configFile;//域的配置文件名
                }               
                // A blank or whitespace name is replaced by a new GUID in "N" format, 32 hex
                // digits without hyphens.
                RemoteDomain = AppDomain.CreateDomain(String.IsNullOrWhiteSpace(domainName) ? Guid.NewGuid().ToString("N") : domainName, null, setup);
                // ExecuteAssembly runs the executable's entry point in the new domain and returns
                // only when that entry point returns, so this call blocks until then.
                RemoteDomain.ExecuteAssembly(executeFileName);//加载并执行.exe程序
            }
        }

        /// <summary>
        /// The dynamic config must expose name, portName, objectUri and url; a missing member fails
        /// at run time with a RuntimeBinderException.
        /// </summary>
        public static void InitServer(dynamic config)
        {
            if (!Inited)
            {
                Mode = CrossMode.Process;
                IpcCreateServer<Excutor>(config, WellKnownObjectMode.Singleton);//注册服务
                // GetObject only builds a proxy; the channel is first contacted on the first
                // remote call.
                exc = (IExcutor)Activator.GetObject(typeof(Excutor), config.url);//连接通道
                // Unlike the domain overload, Inited is set only after registration and connection
                // have succeeded.
                Inited = true;

            }
        }
        #endregion

        #region 用于初始化客户端
        public static void InitClient()
        {
            if (!Inited)
            {
                Inited = true;
                Mode = CrossMode.Domain;
                // Only the domain is stored here; the executor inside it is created on the first
                // use of Exc.
                RemoteDomain = CommonFuncs.GetRemoteAppDomain();
            }
        }

        /// <summary>
        /// Performs the same steps as InitServer(config), so the client process also registers its
        /// own channel and service.
        /// </summary>
        public static void InitClient(dynamic config)
        {
            if (!Inited)
            {
                Mode = CrossMode.Process;
                IpcCreateServer<Excutor>(config, WellKnownObjectMode.Singleton);//注册服务
                exc = (IExcutor)Activator.GetObject(typeof(Excutor), config.url);//连接通道
                Inited = true;

            }
        }
        #endregion

        #region IPC通讯IpcCreateServer
        private static IpcServerChannel IpcCreateServer<T>(dynamic config,
            WellKnownObjectMode objectMode, params WellKnownSidType[] sids) where T : MarshalByRefObject
        {
            // portName names the IPC port that clients address through the URL; name identifies
            // the channel for ChannelServices.
            var dic = new Dictionary<string, string>()
            {
                {"name",config.name },
                { "portName",config.portName }
            };

            // The ACL allows the current Windows user every access right (mask -1 sets all bits),
            // plus each well-known SID passed in sids; the shown callers pass none.
            var discretionaryAcl = new DiscretionaryAcl(false, false, 1);
            discretionaryAcl.AddAccess(AccessControlType.Allow, WindowsIdentity.GetCurrent().User, -1, InheritanceFlags.None, PropagationFlags.None);
            if (sids != null)
            {
                sids.ToList().ForEach(sid => discretionaryAcl.AddAccess(
                        AccessControlType.Allow,
                        new SecurityIdentifier(sid, null),
                        -1, InheritanceFlags.None, PropagationFlags.None));
            }

            var securityDescriptor = new CommonSecurityDescriptor(false, false, ControlFlags.GroupDefaulted | ControlFlags.OwnerDefaulted | ControlFlags.DiscretionaryAclPresent, null, null, null, discretionaryAcl);
            var serverSinkProv = new BinaryServerFormatterSinkProvider();
            // Low makes the binary formatter deserialize only the basic set of types from incoming
            // messages.
            serverSinkProv.TypeFilterLevel = TypeFilterLevel.Low;

            var channel = new IpcServerChannel(dic, serverSinkProv, securityDescriptor);
            ChannelServices.RegisterChannel(channel, false);
            // Registers T under config.objectUri; in Singleton mode one instance answers every
            // client.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(T), config.objectUri, objectMode);
            return channel;
        }
        #endregion

        #region 用于跨域执行

        #region 执行有返回值函数并反序列化
        /// <typeparam name="H">函数基类</typeparam>
        /// <typeparam name="R">函数返回值类型</typeparam>
        /// <param name="methodName">方法名称</param>
        /// <param name="parameters">可变参数列表</param>
        public static R RemoteExcute<H, R>(String methodName, params object[] parameters)
        {
            // Public calls start with one retry allowed.
            return RemoteExcute<H, R>(methodName, parameters, true);
        }

        /// <typeparam name="H">函数基类</typeparam>
        /// <typeparam name="R">函数返回值类型</typeparam>
        /// <param name="methodName">方法名称</param>
        /// <param name="parameters">可变参数列表</param>
        private static R RemoteExcute<H, R>(String methodName, object[] parameters, Boolean retry)
        {
            R r = default(R);
            try
            {
                // The remote side looks the service up by H's simple type name; when Exc is null
                // the call is skipped, json stays null and default(R) is returned without error.
                var json = Exc?.Excute(typeof(H).Name, methodName, parameters?.Select(p =>
                {
                    return CommonFuncs.GetJson(p);
                }).ToArray());
                if (json != null)
                {
                    // The executor returns the JSON of the method's result, which is parsed here
                    // into R.
                    r = CommonFuncs.ParseJson<R>(json.ToString());
                }
            }
            catch (Exception ex)
            {
                // A remoting failure is retried exactly once with retry false, reusing the same
                // cached proxy; a second failure is rethrown.
                if (ex is RemotingException)
                {
                    if (retry)
                    {
                        r = RemoteExcute<H, R>(methodName, parameters, false);
                    }
                    else
                    {
                        throw ex;
                    }
                }
                else
                {
                    // InnerException signals a service error whose message the executor chose to
                    // pass back; it is rebuilt locally with the configured common exception type,
                    // which therefore needs a constructor taking a single string.
                    if (ex is InnerException)
                    {
                        if (ServiceManager.CommonExceptionType != null)
                            throw (Exception)Activator.CreateInstance(ServiceManager.CommonExceptionType, ex.Message);
                        else
                            throw new TargetInvocationException(ex.Message, null);
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }
            return r;
        }
        #endregion


        #region 执行无返回值函数
        /// <typeparam name="H">函数基类</typeparam>
        /// <param name="methodName">方法名称</param>
        /// <param name="parameters">可变参数列表</param>
        public static void RemoteExcute<H>(String methodName, params object[] parameters)
        {
            RemoteExcute<H>(methodName, parameters, true);
        }

        /// <typeparam name="H">函数基类</typeparam>
        /// <param name="methodName">方法名称</param>
        /// <param name="parameters">可变参数列表</param>
        private static void RemoteExcute<H>(String methodName, object[] parameters, Boolean retry)
        {
            try
            {
                 // Any returned value is discarded; with no executor the call silently does
                 // nothing.
                 Exc?.Excute(typeof(H).Name, methodName, parameters?.Select(p => { return CommonFuncs.GetJson(p); }).ToArray());
            }
            catch (Exception ex)
            {
                if (ex is RemotingException)
                {
                    if (retry)
                    {
                        RemoteExcute<H>(methodName, parameters, false);
                    }
                    else
                    {
                        throw ex;
                    }
                }
                else
                {
                    if (ex is InnerException)
                    {
                        if (ServiceManager.CommonExceptionType != null)
                            throw (Exception)Activator.CreateInstance(ServiceManager.CommonExceptionType, ex.Message);
                        else
                            throw new TargetInvocationException(ex.Message, null);
                    }
                    else
                        throw ex;
                }

            }
        }
        #endregion

        #region Ping
        /// <summary>
        /// Returns false when there is no executor or when the round trip throws for any reason,
        /// including a remoting failure.
        /// </summary>
        public static Boolean Ping()
        {
            if (Exc == null)
                return false;
            try
            {
                // Reading Exc here may create the executor in domain mode.
                Exc.Ping();
                return true;
            }
            catch
            {
                return false;
            }          
        }
        #endregion
        #endregion
    }
}
