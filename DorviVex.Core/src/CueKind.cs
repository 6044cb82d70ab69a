/*
 * Defines three kinds of cue: a module command, starting media or stopping media.
 */
namespace DorviVex.Core
{
    public enum CueKind { ModuleCommand, MediaPlay, MediaStop }
}
