/*
 * Shared enumerations naming file operation kinds, reminder actions and reminder levels.
 */
namespace DiskMap.Core;

public enum OpKind { Move, Quarantine, EmptyRecycleBin, RemoveDir }

public enum ReminderAction { None, OpenLedger, OpenScatter, OpenSoftware, LocatePath, OpenClean, OpenFolder }

public enum ReminderLevel { Danger, Data, Advisory, Notable, Routine, Info, Observe }
