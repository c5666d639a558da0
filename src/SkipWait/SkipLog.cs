/*
 * Line first writes any held-back chain headers, then writes the message indented two spaces per
 * depth. Chain queues a header at the current depth and deepens it. Disposing the returned
 * ChainIndent undoes the depth and drops headers from its own index onward that were never
 * written. For example, with an outer header at index 0 and an inner one at 1, a silent inner
 * chain removes only index 1.
 */
using System;
using System.Collections.Generic;

namespace SpeedrunGym.Source.SkipWait;

/// A skip's log: the chain headers (the fsm/state the skip entered) are held back until an action announces something
/// about the state, and are then written right before it, indented under what caused them. A state run that announces
/// nothing writes nothing at all.
internal sealed class SkipLog
{
    private readonly List<string> pendingHeaders = new();
    private int depth;

    internal void Line(string message)
    {
        foreach (string header in pendingHeaders)
        {
            Log.Info(header);
        }

        pendingHeaders.Clear();

        Log.Info(new string(' ', 2 * depth) + message);
    }

    internal ChainIndent Chain(string header)
    {
        pendingHeaders.Add(new string(' ', 2 * depth) + header);
        depth++;

        return new ChainIndent(this, pendingHeaders.Count - 1);
    }

    internal readonly struct ChainIndent(SkipLog log, int headerIndex) : IDisposable
    {
        public void Dispose()
        {
            log.depth--;

            // Headers pushed but never written belonged to states that announced nothing.
            if (log.pendingHeaders.Count > headerIndex)
            {
                log.pendingHeaders.RemoveRange(headerIndex, log.pendingHeaders.Count - headerIndex);
            }
        }
    }
}
