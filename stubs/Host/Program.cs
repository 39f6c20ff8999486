// The start on this machine: the app's real MauiProgram, its Razor UI served to a browser.
GarmeTo.POS.Host.PosWebHost.Build(args).Run();
