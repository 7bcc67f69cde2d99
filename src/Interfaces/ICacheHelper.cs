/*
 * Cache contract: insert with absolute minutes and dependency keys, and a typed get by key.
 */
namespace Episerver.Marketing.Automation.Forms.Implementation.Interfaces
{
    public interface ICacheHelper
    {
        void Insert(string key, object value, double absoluteCacheMinutes, string[] dependencies);
        T Get<T>(string key);
    }
}
