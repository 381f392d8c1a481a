/*
 * The kinds of update notice: a new version, or a ratchet.
 */
namespace ExpressGuard.Core.Updates;

public enum UpdateNoticeKind { NewVersion, Ratchet }
