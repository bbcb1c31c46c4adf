/* Stand-in for kernel32.dll's SetThreadExecutionState, which doesn't exist under Mono: the dllmap
   in src/App.config points kernel32.dll here. As the real call does, it keeps the calling thread's
   state (a state without ES_CONTINUOUS only resets the idle timers and isn't kept) and returns the
   previous one. */
#define ES_CONTINUOUS 0x80000000u

static __thread unsigned int state = ES_CONTINUOUS;

unsigned int SetThreadExecutionState(unsigned int flags)
{
    unsigned int previous = state;
    if (flags & ES_CONTINUOUS)
        state = flags;
    return previous;
}
