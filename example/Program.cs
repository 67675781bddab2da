// The start of the app off a phone: what a platform head's MainActivity does, on the platform
// stand-in. Runs until stopped (Ctrl+C).
using System.Threading;
using PhonePlatform;

Phone.Init();
Phone.Start(() => new EvleVia.App());
Phone.RunLoop(CancellationToken.None);
