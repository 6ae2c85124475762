/*
 * Builds a map from provider name to the connection, command and data adapter types found by
 * reflection. JSON comes from the argument or else from db_types_config.json in the application
 * base directory. Each entry names an assembly to load, a namespace in it to scan and a key to
 * store under; only entries yielding a connection type are kept.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;

namespace PublicSphere
{
	public class DBConfig
	{
		public string TypeName { get; private set; }
		internal Type ConnType { get; private set; }
		internal Type CmdType { get; private set; }
		internal Type AdapterType { get; private set; }

		public static Dictionary<string, DBConfig> LoadConfig(string configJson = "")
		{
			Dictionary<string, DBConfig> retVal = null;
			string jsonContent = string.Empty;
			// A whitespace-only argument counts as absent, so the file is read instead.
			if(!(string.IsNullOrWhiteSpace(configJson)))
				jsonContent = configJson;
			else
			{
				string defaultConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "db_types_config.json");
				if(File.Exists(defaultConfigPath))
					jsonContent = File.ReadAllText(defaultConfigPath);
			}
			// With no JSON from either source the method returns null, not an empty dictionary.
			if(!(string.IsNullOrWhiteSpace(jsonContent)))
			{
				retVal = new Dictionary<string, DBConfig>();
				JavaScriptSerializer serializer = new JavaScriptSerializer();
				foreach (dynamic item in (serializer.DeserializeObject(jsonContent) as object[]).Select(c => new Dyn(c as System.Collections.Generic.Dictionary<string, object>)).ToList())
				{
					string typeNameSpaceName = item.DB_Type_NameSpace;
					// Entries lacking a namespace or name are skipped.
					if (!String.IsNullOrWhiteSpace(typeNameSpaceName) && !String.IsNullOrWhiteSpace(item.DB_Type_Name))
					{
						Assembly assembly = null;
						try
						{
							assembly = Assembly.LoadWithPartialName(item.DB_Type_Assembly) ?? throw new FileNotFoundException(item.DB_Type_Assembly);
						}
						catch
						{
							try
							{
								// Runs when the partial-name load fails or finds nothing, appending .dll if
								// missing, so "Foo" becomes "Foo.dll"; a second failure leaves
								// assembly null and skips the entry.
								assembly = Assembly.LoadFrom(!item.DB_Type_Assembly.ToLower().EndsWith(".dll") ? string.Format("{0}.dll", item.DB_Type_Assembly) : item.DB_Type_Assembly);
							}
							catch
							{
							}
						}
						if (assembly != null)
						{
							DBConfig connectionsInfo = new DBConfig { TypeName = item.DB_Type_Name };
							// Each exported type in exactly this namespace fills the slot its base
							// class matches; when several types share a base, the last one seen
							// wins.
							connectionsInfo = (from t in assembly.GetExportedTypes()
							                   where !string.IsNullOrWhiteSpace(t.Namespace) && t.Namespace.Equals(typeNameSpaceName)
							                   select t).Aggregate(connectionsInfo, (current, t) => t.IsSubclassOf(typeof (System.Data.Common.DbConnection)) ?
																										  new DBConfig { TypeName = current.TypeName, ConnType = t, CmdType = current.CmdType, AdapterType = current.AdapterType } :
																										  t.IsSubclassOf(typeof(System.Data.Common.DbCommand)) ?
																										  new DBConfig { TypeName = current.TypeName, ConnType = current.ConnType, CmdType = t, AdapterType = current.AdapterType } :
																										  t.IsSubclassOf(typeof(System.Data.Common.DbDataAdapter)) ?
																										  new DBConfig { TypeName = current.TypeName, ConnType = current.ConnType, CmdType = current.CmdType, AdapterType = t } :
																										  current);
							// Command and adapter types may stay null; a repeated type name makes
							// Add throw.
							if(connectionsInfo.ConnType != null)
								retVal.Add(connectionsInfo.TypeName, connectionsInfo);
						}
					}
				}
			}
			return retVal;
		}
	}
}
