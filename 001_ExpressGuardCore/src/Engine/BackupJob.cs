/*
 * Backup kinds that SQL Server takes, plus scheduled job kinds, which add restore tests.
 */
namespace ExpressGuard.Core.Engine;

public enum BackupKind { Full, Diff, Log }

public enum JobKind { Full, Diff, Log, RestoreTest }
