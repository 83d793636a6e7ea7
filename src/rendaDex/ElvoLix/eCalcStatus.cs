/*
 * Enumerates calculation states, from out of date through running to not authorized.
 */
using System.Windows;
using ElvoLix;

namespace ElvoLix
{
    public enum eCalcStatus
    {
        outofDate,
        warnings,
        errors,
        noErrors,
        running,
        notAuthorized
    }

}
