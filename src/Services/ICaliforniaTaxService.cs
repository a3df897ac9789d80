/*
 * Contract for looking up the California tax rate of one address.
 */
using Nop.Core.Domain.Common;

namespace MelveVo.Plugin.Tax.CaliforniaTax.Services;

public interface ICaliforniaTaxService
{
    Task<Domain.CaliforniaTaxRate> GetCaliforniaTaxRateAsync(Address address);
}
