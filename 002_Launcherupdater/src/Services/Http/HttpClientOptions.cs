/*
 * Plain settings for an HTTP client: base address, 30-minute timeout, 20 connections per server,
 * 10-minute pooled connection lifetime, HTTP/2 and DNS-over-HTTPS flags.
 */
using System;

namespace Launcher_updater.Services.Http;

public class HttpClientOptions
{
    /// <summary>
    /// Has no default, so it stays null unless a caller sets it.
    /// </summary>
    public Uri BaseAddress { get; set; }
    public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(30);
    public int MaxConnectionsPerServer { get; set; } = 20;
    public TimeSpan PooledConnectionLifetime { get; set; } = TimeSpan.FromMinutes(10);
    public bool EnableMultipleHttp2Connections { get; set; } = true;
    public bool UseDnsOverHttps { get; set; } = true;
}
