/*
 * Checks that the cache helper, resolved from the services registered from the plug-in's assembly,
 * returns an inserted value and drops any entry that names a re-inserted key as its dependency.
 */
using Episerver.Marketing.Automation.Forms.Implementation;
using Episerver.Marketing.Automation.Forms.Implementation.Interfaces;
using EPiServer.ServiceLocation;
using Xunit;

// The tests share the service locator, MemoryCache.Default and HttpContext.Current.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class CacheHelperTests
    {
        [Fact]
        public void InsertedValueIsReadBackUntilItsDependencyIsReplaced()
        {
            ServiceLocator.Current.RegisterConfiguredServices(typeof(CacheHelper).Assembly);
            var cache = ServiceLocator.Current.GetInstance<ICacheHelper>();

            cache.Insert("test_raw", "raw", 10, null);
            cache.Insert("test_derived", "derived", 10, new[] { "test_raw" });
            Assert.Equal("derived", cache.Get<string>("test_derived"));

            // Inserting test_raw again both replaces its value and evicts test_derived, which
            // listed it as a dependency.
            cache.Insert("test_raw", "raw again", 10, null);
            Assert.Equal("raw again", cache.Get<string>("test_raw"));
            Assert.Null(cache.Get<string>("test_derived"));
        }
    }
}
