/*
 * Holds the property paths read for each sim, in groups prefixed IRacing, Acc and Ac, each a
 * string path into the data-core properties with its own default. Bindings whose default is empty
 * start with no path. Normalize turns every null into an empty string and trims surrounding
 * spaces, so later code sees empty rather than null and paths without stray whitespace.
 */
using System;

namespace APEX.Motorsport.StartLight.SimHub.Settings
{
    [Serializable]
    public sealed class ExtendedPropertyBindings
    {
        public string IRacingCarLeftRight { get; set; } = "DataCorePlugin.GameRawData.Telemetry.CarLeftRight";
        public string IRacingSessionFlags { get; set; } = "DataCorePlugin.GameRawData.Telemetry.SessionFlags";
        public string IRacingOnPitRoad { get; set; } = "DataCorePlugin.GameRawData.Telemetry.OnPitRoad";
        /// <summary>
        /// An empty default, here and for the pit-limiter-required and rain bindings further down,
        /// means no path is set until one is assigned.
        /// </summary>
        public string IRacingPitLimiter { get; set; } = string.Empty;
        public string IRacingPitLimiterRequired { get; set; } = string.Empty;
        public string IRacingPrecipitation { get; set; } = string.Empty;

        // ACC Raw Data properties exposed by SimHub DataCorePlugin's ACC parser.
        public string AccGlobalYellow { get; set; } = "DataCorePlugin.GameRawData.Graphics.globalYellow";
        public string AccGlobalRed { get; set; } = "DataCorePlugin.GameRawData.Graphics.globalRed";
        /// <summary>
        /// The path spells Chequered while the property spells Checkered; renaming the property
        /// leaves the path unchanged.
        /// </summary>
        public string AccGlobalCheckered { get; set; } = "DataCorePlugin.GameRawData.Graphics.globalChequered";
        public string AccGlobalWhite { get; set; } = "DataCorePlugin.GameRawData.Graphics.globalWhite";
        public string AccGlobalGreen { get; set; } = "DataCorePlugin.GameRawData.Graphics.globalGreen";
        public string AccSessionPhase { get; set; } = "DataCorePlugin.GameRawData.Realtime.Phase";
        public string AccSessionIndex { get; set; } = "DataCorePlugin.GameRawData.Graphics.SessionIndex";
        public string AccNormalizedCarPosition { get; set; } = "DataCorePlugin.GameRawData.Graphics.NormalizedCarPosition";
        public string AccTrackSplineLength { get; set; } = "DataCorePlugin.GameRawData.StaticInfo.TrackSplineLength";
        public string AccPlayerPosition { get; set; } = "DataCorePlugin.GameRawData.Graphics.Position";
        public string AccDistanceTraveled { get; set; } = "DataCorePlugin.GameRawData.Graphics.DistanceTraveled";
        public string AccSectorYellow1 { get; set; } = "DataCorePlugin.GameRawData.Graphics.globalYellow1";
        public string AccSectorYellow2 { get; set; } = "DataCorePlugin.GameRawData.Graphics.globalYellow2";
        public string AccSectorYellow3 { get; set; } = "DataCorePlugin.GameRawData.Graphics.globalYellow3";
        public string AccPenalty { get; set; } = "DataCorePlugin.GameRawData.Graphics.penalty";
        public string AccRain { get; set; } = "DataCorePlugin.GameRawData.Graphics.rainIntensity";

        public string AcPenaltyTime { get; set; } = "DataCorePlugin.GameRawData.Graphics.penaltyTime";
        /// <summary>
        /// Unlike the other non-empty defaults, this one is a bare name without the DataCorePlugin
        /// path prefix.
        /// </summary>
        public string AcLapInvalidated { get; set; } = "LapInvalidated";
        public string AcNumberOfTyresOut { get; set; } = "DataCorePlugin.GameRawData.Physics.numberOfTyresOut";

        public string AcPitLimiterRequired { get; set; } = string.Empty;
        public string AcRain { get; set; } = string.Empty;

        /// <summary>
        /// Rewrites each of the 27 properties through Clean. A property added to the class must
        /// also be added here, or it can stay null or padded after loading.
        /// </summary>
        public void Normalize()
        {
            IRacingCarLeftRight = Clean(IRacingCarLeftRight);
            IRacingSessionFlags = Clean(IRacingSessionFlags);
            IRacingOnPitRoad = Clean(IRacingOnPitRoad);
            IRacingPitLimiter = Clean(IRacingPitLimiter);
            IRacingPitLimiterRequired = Clean(IRacingPitLimiterRequired);
            IRacingPrecipitation = Clean(IRacingPrecipitation);
            AccGlobalYellow = Clean(AccGlobalYellow);
            AccGlobalRed = Clean(AccGlobalRed);
            AccGlobalCheckered = Clean(AccGlobalCheckered);
            AccGlobalWhite = Clean(AccGlobalWhite);
            AccGlobalGreen = Clean(AccGlobalGreen);
            AccSessionPhase = Clean(AccSessionPhase);
            AccSessionIndex = Clean(AccSessionIndex);
            AccNormalizedCarPosition = Clean(AccNormalizedCarPosition);
            AccTrackSplineLength = Clean(AccTrackSplineLength);
            AccPlayerPosition = Clean(AccPlayerPosition);
            AccDistanceTraveled = Clean(AccDistanceTraveled);
            AccSectorYellow1 = Clean(AccSectorYellow1);
            AccSectorYellow2 = Clean(AccSectorYellow2);
            AccSectorYellow3 = Clean(AccSectorYellow3);
            AccPenalty = Clean(AccPenalty);
            AccRain = Clean(AccRain);
            AcPenaltyTime = Clean(AcPenaltyTime);
            AcLapInvalidated = Clean(AcLapInvalidated);
            AcNumberOfTyresOut = Clean(AcNumberOfTyresOut);
            AcPitLimiterRequired = Clean(AcPitLimiterRequired);
            AcRain = Clean(AcRain);
        }

        private static string Clean(string value)
        {
            // For example, " X.Y " becomes "X.Y" and null becomes an empty string. Applying it
            // again gives the same value, so Normalize can run repeatedly without changing a
            // cleaned object.
            return (value ?? string.Empty).Trim();
        }
    }
}
