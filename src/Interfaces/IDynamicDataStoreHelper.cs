/*
 * Contract for reading all records of type T from a named store.
 */
using System.Collections.Generic;

namespace Episerver.Marketing.Automation.Forms.Implementation.Interfaces
{
    public interface IDynamicDataStoreHelper
    {
        IEnumerable<T> GetStore<T>(string storeName);
    }
}
