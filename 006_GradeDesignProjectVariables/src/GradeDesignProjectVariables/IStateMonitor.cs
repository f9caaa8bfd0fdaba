/*
 * Contract for reporting whether state changed and clearing that flag on request.
 */
using ControlLayerManagement.Models;

namespace GradeDesignProjectVariables
{
    public interface IStateMonitor
    {
        bool IsModified
        {
            get;
        }

        void ResetModifiedFlag();
    }
}
