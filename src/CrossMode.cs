/*
 * Kind of boundary a cross call spans: unknown, application domain, or process.
 */
namespace PublicSphere
{
    public enum CrossMode
    {
        Unknown,
        Domain,//跨域
        Process//进程
    }
}
