/*
 * Reports whether a visualization mode permits drawings or models; Both permits either, and any
 * other value permits neither.
 */
namespace IxvoLin
{
    public static class EvronixVisualizationModeExtensions
    {
        public static bool AllowsDrawings(this EvronixVisualizationMode mode) =>
            mode is EvronixVisualizationMode.Drawings or EvronixVisualizationMode.Both;

        public static bool AllowsModels(this EvronixVisualizationMode mode) =>
            mode is EvronixVisualizationMode.Models or EvronixVisualizationMode.Both;
    }
}
