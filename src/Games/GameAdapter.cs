/*
 * Contracts between the host wrapper and the per-game adapters. An adapter reads named properties
 * through IPropertyReader, whose TryGet methods return false when a value is unavailable. Update
 * turns one TelemetryFrame into an ApexRaceSnapshot, and Reset clears whatever state an adapter
 * keeps between frames.
 */
using APEX.Motorsport.StartLight.SimHub.Core;
using APEX.Motorsport.StartLight.SimHub.Settings;

namespace APEX.Motorsport.StartLight.SimHub.Games
{
    /// <summary>A read-only property surface supplied by the SimHub host wrapper.</summary>
    public interface IPropertyReader
    {
        bool TryGet(string propertyName, out object value);
        bool TryGetBoolean(string propertyName, out bool value);
        bool TryGetInt64(string propertyName, out long value);
        bool TryGetDouble(string propertyName, out double value);
    }

    public interface IGameAdapter
    {
        string Id { get; }
        string DisplayName { get; }
        GameCapabilities Capabilities { get; }
        bool Supports(string simHubGameName);
        ApexRaceSnapshot Update(TelemetryFrame frame, IPropertyReader properties, PluginSettings settings);
        void Reset();
    }
}
