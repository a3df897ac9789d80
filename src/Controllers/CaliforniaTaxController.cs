/*
 * Serves the plugin's admin page. The GET action loads the settings of the active store scope,
 * maps them to ConfigurationModel, and adds the store URL and a fresh licence check. The POST
 * action maps the posted model onto the loaded settings and saves them. Two more actions download
 * and clear the plugin's log, and non-GET requests must carry a valid antiforgery token.
 */
using MelveVo.Plugin.Tax.CaliforniaTax.Logger;
using MelveVo.Plugin.Tax.CaliforniaTax.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Infrastructure.Mapper;
using Nop.Services.Configuration;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Tax.CaliforniaTax.Controllers;

[AuthorizeAdmin]
[Area(AreaNames.ADMIN)]
[AutoValidateAntiforgeryToken]
public class CaliforniaTaxController : BasePluginController
{
    #region Fields

    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly TestDataPlugin _testDataPlugin;
    private readonly ZENDATRALogger _zendatraLogger;

    #endregion

    #region Ctor

    public CaliforniaTaxController(ISettingService settingService,
        IStoreContext storeContext,
        IWebHelper webHelper,
        TestDataPlugin testDataPlugin,
        ZENDATRALogger zendatraLogger)
    {
        _settingService = settingService;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _testDataPlugin = testDataPlugin;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Methods

    public async Task<IActionResult> ConfigurePlugin()
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var settings = await _settingService.LoadSettingAsync<CaliforniaTaxSettings>(storeScope);

        // Mapped by AutoMapperConfiguration.Mapper, which the engine builds from the
        // IOrderedMapperProfile types at start.
        var model = settings.ToSettingsModel<ConfigurationModel>();
        model.ActiveStoreScopeConfiguration = storeScope;
        model.StoreUrl = _webHelper.GetStoreLocation();
        (model.LicenseStatus, model.TrialPeriodEnd) = await _testDataPlugin.CheckLicenseAsync();

        return View("~/Plugins/MelveVo.Tax.CaliforniaTax/Views/Configure.cshtml", model);
    }

    [HttpPost]
    public async Task<IActionResult> ConfigurePlugin(ConfigurationModel model)
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var settings = await _settingService.LoadSettingAsync<CaliforniaTaxSettings>(storeScope);

        // Mapping onto the loaded object keeps the stored value of any property the mapping
        // doesn't set.
        await _settingService.SaveSettingAsync(model.ToSettings(settings), storeScope);

        // Redirecting after the save keeps a browser refresh from posting the form again.
        return RedirectToAction(nameof(ConfigurePlugin));
    }

    public async Task<IActionResult> DownloadLog()
    {
        var log = await _zendatraLogger.ReadAllBytesAsync();
        // With no log to read, the admin goes back to the page instead of getting a file.
        if (log == null)
            return RedirectToAction(nameof(ConfigurePlugin));

        return File(log, MimeTypes.TextPlain, _zendatraLogger.GetFileName());
    }

    [HttpPost]
    public IActionResult ClearLog()
    {
        _zendatraLogger.ClearLogFile();
        return RedirectToAction(nameof(ConfigurePlugin));
    }

    #endregion
}
