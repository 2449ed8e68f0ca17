/*
 * BootsyApplication runs the auto-updater when NeedsUpdate returns true for the setup's id and
 * version.
 */
using System;

namespace Obvilix.Setup.Utilities
{
    public interface IObvilixLabsInterop
    {
        bool NeedsUpdate(string labsId, Version version);
    }
}
