/*
 * A dynamic object whose members live in a string-keyed dictionary, so values can be read and
 * written as properties at runtime. The database helper wraps each untyped query row in one, with
 * column names as member names. Reading a member that was never set returns null instead of
 * throwing a binder error.
 */
using System.Collections.Generic;
using System.Dynamic;

namespace PublicSphere
{
	public class Dyn : DynamicObject, System.IDisposable
	{
		private readonly Dictionary<string, object> properties;

		public Dyn() 
	    {
			properties = new Dictionary<string, object>();
	    }
		
		/// <summary>
		/// The given dictionary is stored as is, so later changes through this object or through
		/// the caller's reference show up on both sides.
		/// </summary>
		public Dyn(Dictionary<string, object> properties)
	    {
			this.properties = properties;
			System.GC.SuppressFinalize(this);
		}
		
		~Dyn()
		{
			// Runs only for the dictionary this object made itself; one passed to the constructor
			// is cleared only by an explicit Dispose.
			Dispose();
		}
		
		public void Dispose() 
		{
			properties?.Clear();
		}

		public override IEnumerable<string> GetDynamicMemberNames() 
	    {
			return properties.Keys;
		}

		public override bool TryGetMember(GetMemberBinder binder, out object result)
	    {
	        properties.TryGetValue(binder.Name, out result);
	        // Always reports success, so an unknown name yields null rather than a runtime
	        // member-not-found exception.
	        return true;
	    }
	    
	    public override bool TrySetMember(SetMemberBinder binder, object value)
	    {
		    try
		    {
				// Adds a new member or overwrites an existing one; the catch turns any dictionary
				// failure into a false result.
				if (properties.ContainsKey(binder.Name))
				{
					properties[binder.Name] = value;
				}
				else
				{
					properties.Add(binder.Name, value);
				}
			    return true;
		    }
		    catch
		    {
			    return false;
		    }
	    }
	}
}
