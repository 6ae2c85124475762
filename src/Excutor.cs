/*
 * Runs on the hosting side: receives a service type name, a method name and JSON-encoded
 * arguments, finds the service through ServiceManager, invokes the method by reflection and
 * returns its result as JSON. Only the configured common exception type passes its message back,
 * wrapped by Ext.ToInnerException.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PublicSphere
{
    class Excutor : MarshalByRefObject, IExcutor
    {
        public object Excute(string serviceType, string method,params string[] jsonParams)
        {
            var service = ServiceManager.GetService(serviceType);
            // An unknown service or a blank method name both raise ArgumentNullException with
            // "Host".
            if (service == null || String.IsNullOrWhiteSpace(method))
            {
                throw new ArgumentNullException("Host");
            }
            if (service.RequestListener != null)
            {
                try
                {
                    // The listener receives the arguments joined by CRLF, or an empty string if
                    // none; its exceptions are swallowed so a listener cannot stop the call.
                    service.RequestListener(method,
                        jsonParams == null || jsonParams.Length == 0 ? String.Empty : String.Join("\r\n", jsonParams));
                }
                catch (Exception)
                { }
            }
            List<Object> args = null;
            var host = service.Service;
            // GetMethod by name finds only public methods and throws AmbiguousMatchException for
            // overloaded names.
            var info = host.GetType().GetMethod(method);
            if (info == null)
            {
                throw new NotImplementedException(method);
            }
            var parameters = info.GetParameters();
            // Arguments are converted only when the counts match exactly; otherwise Invoke gets
            // null, which succeeds only for a parameterless method, e.g. two parameters and one
            // JSON argument end as TargetInvocationException.
            if (parameters?.Length > 0
                && jsonParams?.Length > 0
                && parameters.Length == jsonParams.Length)
            {
                args = new List<object>();
                for(int i = 0; i < jsonParams.Length; i++)
                {
                    args.Add(CommonFuncs.ParseJsonEx(parameters[i].ParameterType, jsonParams[i]));
                }
            }          

            object result = null;
            try
            {
                result = info.Invoke(host, args?.ToArray());
            }
            catch (Exception ex)
            {
                var exInfo = String.Empty;
                if (ex is System.Runtime.Remoting.RemotingException)
                    throw ex;
                // Invoke wraps the method's exception in TargetInvocationException, so the
                // inner-exception check is the usual match; when the common message is empty
                // nothing is thrown and the JSON of null is returned.
                if (ServiceManager.CommonExceptionType?.Equals(ex.GetType()) == true)
                    exInfo = ex.Message;
                else if (ServiceManager.CommonExceptionType?.Equals(ex.InnerException?.GetType()) == true)
                    exInfo = ex.InnerException.Message;
                else
                    throw new TargetInvocationException(ex.Message, null);
                if (!String.IsNullOrWhiteSpace(exInfo))
                    throw Ext.ToInnerException(exInfo);
            }
            return CommonFuncs.GetJson(result);
        }

        /// <summary>
        /// A null lease gives the remoted object an unlimited lifetime, so the singleton is not
        /// disconnected after a period of inactivity.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Does nothing; a call that returns without error proves the channel works.
        /// </summary>
        public void Ping()
        {

        }
    }
}
