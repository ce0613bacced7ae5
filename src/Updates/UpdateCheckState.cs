/*
 * Lists the five outcomes an update check can report.
 */
namespace BririRo.PC.Updates;

public enum UpdateCheckState { UpToDate, Available, NoKey, NoManifest, Failed }
