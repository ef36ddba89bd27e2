/*
 * Codes for undo and redo results: zero and up name a command kind, and negative values mean no
 * undo, no redo, or an exception.
 */
using System;

namespace BrivaNix
{
    public enum BrivaNixCommandReturnCode
    {
        CommandEmptyCommand,
        CommandChangeGraphicName,
        CommandChangeGraphicTransform,
        CommandChangeGraphicVisibility,
        CommandChangePointStatus,
        CommandChangePointStatusWithUI,
        CommandChangeGraphicDelete,
        NoUndoPossible = -1,
        NoRedoPossible = -2,
        Exception = -3,
    }
}
