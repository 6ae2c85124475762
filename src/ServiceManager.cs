/*
 * Keeps a process-wide static registry of service objects, each stored with an optional alias and
 * an optional request callback. AddService stores a service; GetService finds the first entry, in
 * insertion order, whose alias, concrete type name or one of its interface names matches the given
 * name, ignoring case. AttachRequestListener sets the callback on the entry found that way, and
 * RegisterCommonException records one exception type and default message for callers to share.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PublicSphere
{
    public class ServiceManager
    {
        public static Type CommonExceptionType { set; get; }

        public static string DefaultExceptionMessage { set; get; }

        public class ServiceUnit
        {
            public object Service { set; get; }

            public string MirrorTypeName { set; get; }

            public Action<string, string> RequestListener { set; get; }
        }
        /// <summary>
        /// Entries keep insertion order, which decides the winner when several entries match one
        /// lookup.
        /// </summary>
        private static List<ServiceUnit> services = new List<ServiceUnit>();

        /// <summary>
        /// 存储服务
        /// </summary>
		public static void AddService<T>(T service, string mirrorTypeName = "")
        {
            if (service != null)
            {
                // Walks backwards so RemoveAt does not skip entries. Any entry whose service has
                // the same runtime type is dropped, so the new entry replaces it and loses any
                // callback attached to the old one. A null service is ignored.
                for (int i = services.Count - 1; i > -1; i--)
                {
					if (services[i].Service.GetType().Equals(service.GetType()))
					{
                        services.RemoveAt(i);
					}
                }

                services.Add(new ServiceUnit
                {
                    Service = service,
                    MirrorTypeName = mirrorTypeName
                });
            }
        }

        /// <summary>
        /// 设置公开的异常类型（仅类型为Exception的子类）
        /// </summary>
        public static void RegisterCommonException<E>(string defaultMessage = "") where E : Exception
        {
            CommonExceptionType = typeof(E);
            DefaultExceptionMessage = defaultMessage;
        }
		
        /// <summary>
        /// 绑定请求事件（仅限存储的服务）
        /// </summary>
        public static bool AttachRequestListener<T>(Action<string, string> action)
        {
            bool attach = false;
            var service = GetService<T>();
            if (service != null)
            {
				// Overwrites any callback already set on the entry; returns false when no entry
				// matches the name of T.
				service.RequestListener = action;
                attach = true;
            }
            return attach;
        }

        /// <summary>
        /// 获取存储的指定接口服务
        /// </summary>
        public static ServiceUnit GetService(string typeName)
        {
            ServiceUnit instance = null;
            // Matching uses only simple type names, so types with the same name in different
            // namespaces match alike. A blank name or an empty registry gives null.
            if (!string.IsNullOrWhiteSpace(typeName) && services.Count > 0)
            {
                foreach (var service in services)
                {
                    //1.mirrorType
                    if (service.MirrorTypeName.ToLower().Equals(typeName.ToLower()))
                    {
                        instance = service;
                        break;
                    }
                    //2.object Type
                    var objType = service.Service.GetType();
                    if (objType.Name.ToLower().Equals(typeName.ToLower()))
                    {
                        instance = service;
                        break;
                    }
                    //3.interface type
                    var faces = objType.GetInterfaces();
                    if (faces?.Any(i => i.Name.ToLower().Equals(typeName.ToLower()) || i.Name.ToLower().Equals(service.MirrorTypeName.ToLower())) == true)
                    {
                        instance = service;
                        break;
                    }
                }
            }
            return instance;
        }
        
        /// <summary>
        /// 获取存储的指定接口服务（typeName 为 T）
        /// </summary>
        public static ServiceUnit GetService<T>()
        {
            ServiceUnit instance = null;
            if (services.Count > 0)
            {
				// Uses only the simple name of T; a generic type's name includes its arity suffix,
				// for example List`1.
				var typeName = typeof(T).Name;
				foreach (var service in services)
				{
					//1.mirrorType
					if (service.MirrorTypeName.ToLower().Equals(typeName.ToLower()))
					{
						instance = service;
						break;
					}
					//2.object Type
					var objType = service.Service.GetType();
					if (objType.Name.ToLower().Equals(typeName.ToLower()))
					{
						instance = service;
						break;
					}
					//3.interface type
					var faces = objType.GetInterfaces();
					if (faces?.Any(i => i.Name.ToLower().Equals(typeName.ToLower()) || i.Name.ToLower().Equals(service.MirrorTypeName.ToLower())) == true)
					{
						instance = service;
						break;
					}
				}
            }
            return instance;
        }
    }
}
