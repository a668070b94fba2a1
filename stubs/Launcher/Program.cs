// Stand-in for the Android launcher: starts the MainLauncher activity of the Droid assembly, then
// runs the text screen on stdin/stdout.
using System;
using System.Reflection;
using Xamarin.Forms.Platform.Android;

Host.Output = Console.Out;
Host.Launch(Assembly.Load("TorraLin.Droid"));
Screen.RunTextScreen(Console.In, Console.Out);
