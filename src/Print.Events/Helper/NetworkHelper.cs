/*
 * Provides two HTTP probes, one against the Sentry reachability URL and one against a general
 * network-check URL.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Print.Events.Helper;

public static class NetworkHelper
{
  /// <summary>
  /// Creates a new HttpClient for each call. A non-success status, a 10-second timeout or any
  /// exception gives false.
  /// </summary>
  public static async Task<bool> IsSentryReachableAsync()
  {
    try
    {
      using (var client = new HttpClient())
      {
        client.Timeout = TimeSpan.FromSeconds(10);
        var response = await client.GetAsync(StartAppSettings.SentryReachabilityUrl);
        return response.IsSuccessStatusCode;
      }
    }
    catch
    {
      return false;
    }
  }

  public static async Task<bool> IsNetworkAvailableAsync()
  {
    try
    {
      using (var client = new HttpClient())
      {
        // The timeout here is 5 seconds, half of the Sentry probe's, so this check fails faster on
        // a slow network.
        client.Timeout = TimeSpan.FromSeconds(5);
        var response = await client.GetAsync(StartAppSettings.NetworkCheckUrl);
        return response.IsSuccessStatusCode;
      }
    }
    catch
    {
      return false;
    }
  }
}
