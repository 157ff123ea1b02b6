using Xunit;

// Windows Forms under Mono is not safe to drive from several test threads at once, and the window
// tests send real X events (xdotool) to the focused window, so no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
