/*
 * Contract for types exposing a replaceable collection of elevation layer variables.
 */
namespace ControlLayerManagement.Models
{
    public interface IHasElevationLayers
    {
        LayerVariablesCollection ElevationLayers
        {
            get;
            set;
        }

    }
}
