// Starts the program by handing control to Synth's command loop.
Synth.Run();
