/*
 * Contract returning the cloud sync provider roots it discovers.
 */
using System.Security.Cryptography;
using Microsoft.Win32;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public interface ICloudSyncProviderDiscoveryService
{
    IReadOnlyList<CloudSyncProviderRoot> Discover();
}
