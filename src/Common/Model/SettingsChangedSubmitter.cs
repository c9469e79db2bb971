/*
 * Callback type that receives a Settings object and the properties that changed.
 */
using System.Collections.Generic;

namespace DoDaWord.Common.Model
{
    public delegate void SettingsChangedSubmitter(Settings settings,
        IEnumerable<System.Reflection.PropertyInfo> changedProps);
}
