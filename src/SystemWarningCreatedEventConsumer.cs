/*
 * Adds a warning to the admin system-warning list whenever the licence check on TestDataPlugin
 * returns text, and adds nothing when that text is null or empty.
 */
using System.Threading.Tasks;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Tax.CaliforniaTax;

public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    private readonly TestDataPlugin _testDataPlugin;
    public SystemWarningCreatedEventConsumer(TestDataPlugin testDataPlugin)
    {
        _testDataPlugin = testDataPlugin;
    }

    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        var validationMessage = await _testDataPlugin.GetMessageAboutLicenceAsync();
        if (string.IsNullOrEmpty(validationMessage))
        {
            return;
        }

        // The text starts with PluginLog.SystemName, and DontEncode marks it to be shown without
        // encoding.
        eventMessage.SystemWarnings.Add(new SystemWarningModel
        {
            Level = SystemWarningLevel.CopyrightRemovalKey,
            Text = $"{PluginLog.SystemName} {validationMessage}",
            DontEncode = true
        });
    }
}
