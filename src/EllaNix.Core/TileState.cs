/*
 * Defines the three states an app tile can show.
 */
namespace EllaNix.Core;

public enum TileState { NotInstalled, Installed, UpdateAvailable }
