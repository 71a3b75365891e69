/*
 * Exposes the server endpoints, builds server URIs from a path and optional query, and flags
 * production.
 */
using System;

namespace WebAgent.Settings
{
    public interface IAddressProvider
    {
        Uri WebsocketEndpoint { get; }
        Uri HttpEndpoint { get; }
        Uri GetServerUri(string path);
        Uri GetServerUri(string path, string query);
        bool IsProduction { get; }
    }
}
