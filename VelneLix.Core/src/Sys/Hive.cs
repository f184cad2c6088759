namespace VelneLix.Core.Sys;

/// <summary>Which registry hive a value lives in.</summary>
public enum Hive { HKLM, HKCU }
