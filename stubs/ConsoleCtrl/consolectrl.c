/* Stand-in for Windows' console control handler (kernel32's SetConsoleCtrlHandler) off Windows.
 * It keeps the handler it is given and calls it from its own thread when the process gets
 * SIGINT (as CTRL_C_EVENT, 0) or SIGTERM/SIGHUP (as CTRL_CLOSE_EVENT, 2). When the handler
 * returns false, the process ends as the signal's default would. */
#include <pthread.h>
#include <signal.h>
#include <unistd.h>

typedef int (*console_handler)(int event_type);

static console_handler handler;
static int signal_pipe[2] = { -1, -1 };

/* Only async-signal-safe work here: the signal is passed on to the dispatch thread. */
static void on_signal(int signal_number)
{
    unsigned char b = (unsigned char)signal_number;
    (void)write(signal_pipe[1], &b, 1);
}

static void *dispatch(void *unused)
{
    unsigned char signal_number;
    (void)unused;
    while (read(signal_pipe[0], &signal_number, 1) == 1)
    {
        console_handler h = handler;
        if (h != NULL && h(signal_number == SIGINT ? 0 : 2))
        {
            continue;
        }
        signal(signal_number, SIG_DFL);
        raise(signal_number);
    }
    return NULL;
}

int SetConsoleCtrlHandler(console_handler callback, int add)
{
    struct sigaction action = { 0 };
    pthread_t thread;

    handler = add ? callback : NULL;
    if (signal_pipe[0] >= 0)
    {
        return 1;
    }
    if (pipe(signal_pipe) != 0 || pthread_create(&thread, NULL, dispatch, NULL) != 0)
    {
        return 0;
    }
    pthread_detach(thread);
    action.sa_handler = on_signal;
    sigaction(SIGINT, &action, NULL);
    sigaction(SIGTERM, &action, NULL);
    sigaction(SIGHUP, &action, NULL);
    return 1;
}
