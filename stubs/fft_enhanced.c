/*
 * Stand-in for the game process. It is only something to attach to: run as
 * stubs/game/FFT_enhanced <memory image>, it waits until it is stopped, and the kernel32
 * stand-in serves the image named by its first argument as its memory. Zombie-free exit on
 * SIGTERM or SIGINT.
 */
#include <unistd.h>

int main(int argc, char **argv) {
    (void)argv;
    if (argc < 2) return 2;
    for (;;) pause();
}
