/*
 * Priority levels a game can be given, from Normal up to High.
 */
using System.Text.Json.Serialization;

namespace VelneLix.Core.Settings;

public enum GamePriority
{
    Normal,
    AboveNormal,
    High,
}
