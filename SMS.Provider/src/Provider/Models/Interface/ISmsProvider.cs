using SMS.Provider.Item;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SMS.Provider.Models.Interface
{
    /// <summary>
    /// A configured SMS gateway: the caller sets Message and Phones, then sends.
    /// </summary>
    public interface ISmsProvider
    {
        string Message { get; set; }

        List<string> Phones { get; set; }

        Task<SmsProviderResultItem> SendMessage();
    }
}
