namespace MelveVo.Plugin.Tax.California.Domain;

/// <summary>
/// The tax-rate gateway can't be reached
/// </summary>
public class ServiceUnavailableException(string message, Exception innerException) : Exception(message, innerException);
