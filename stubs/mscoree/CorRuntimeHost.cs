/*
 * Stand-in for the CLR hosting COM interface (mscoree.tlb) that CommonFuncs.GetRemoteAppDomain
 * uses on Windows; there is no COM here. It enumerates the application domains of this process
 * that managed code can reach: the default domain, then the current one, and null at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace mscoree
{
    public interface CorRuntimeHost
    {
        void EnumDomains(out IntPtr hEnum);

        void NextDomain(IntPtr hEnum, out object appDomain);

        void CloseEnum(IntPtr hEnum);
    }

    public class CorRuntimeHostClass : CorRuntimeHost
    {
        public void EnumDomains(out IntPtr hEnum)
        {
            // Mono keeps the default domain in a non-public static property; other runtimes give
            // only the current domain.
            var root = typeof(AppDomain).GetProperty("DefaultDomain", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) as AppDomain;
            var domains = new[] { root, AppDomain.CurrentDomain }.Where(d => d != null).Distinct();
            hEnum = GCHandle.ToIntPtr(GCHandle.Alloc(domains.GetEnumerator()));
        }

        public void NextDomain(IntPtr hEnum, out object appDomain)
        {
            var domains = (IEnumerator<AppDomain>)GCHandle.FromIntPtr(hEnum).Target;
            appDomain = domains.MoveNext() ? domains.Current : null;
        }

        public void CloseEnum(IntPtr hEnum)
        {
            if (hEnum != IntPtr.Zero)
            {
                GCHandle.FromIntPtr(hEnum).Free();
            }
        }
    }
}
