/*
 * Registers AutoMapper maps in both directions between the plugin's stored settings and the admin
 * configuration model.
 */
using AutoMapper;
using MelveVo.Plugin.Tax.CaliforniaTax.Models;
using Nop.Core.Infrastructure.Mapper;

namespace MelveVo.Plugin.Tax.CaliforniaTax.Mapper;

public class AdminMapperConfiguration : Profile, IOrderedMapperProfile
{
    public AdminMapperConfiguration()
    {
        // The four ignored members are not filled from the settings, so this map leaves them at
        // their default or existing values.
        CreateMap<CaliforniaTaxSettings, ConfigurationModel>()
            .ForMember(model => model.StoreUrl, options => options.Ignore())
            .ForMember(model => model.LicenseStatus, options => options.Ignore())
            .ForMember(model => model.ActiveStoreScopeConfiguration, options => options.Ignore())
            .ForMember(model => model.CustomProperties, options => options.Ignore());

        CreateMap<ConfigurationModel, CaliforniaTaxSettings>();
    }

    /// <summary>
    /// Uses order 0.
    /// </summary>
    public int Order => default;
}
