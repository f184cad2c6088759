using Microsoft.Win32;

namespace VelneLix.Core.Sys;

/// <summary>One registry value a tweak wants.</summary>
public sealed record RegistryEdit(Hive Hive, string Path, string Name, RegistryValueKind Kind, object Value);
