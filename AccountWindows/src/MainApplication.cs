using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Windows;

public sealed class MainApplication : Application
{
	protected override void OnStartup(StartupEventArgs e)
	{
		EncryptionHelper.RunProcess(ResourceStrings.br(2083736282), EncryptionHelper.AppDirectory);
		if (!EncryptionHelper.CheckRequiredFiles())
		{
			MessageBox.Show(ResourceStrings.br(2083736224), ResourceStrings.br(2083736165), MessageBoxButton.OK, MessageBoxImage.Hand);
			EncryptionHelper.StartStopServiceThread();
			Environment.Exit(110);
		}
	}

	protected override void OnExit(ExitEventArgs e)
	{
		PipeCommandService.StopPipeServer();
	}

	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
	public void InitializeComponent()
	{
		base.StartupUri = new Uri(ResourceStrings.br(2083736089), UriKind.Relative);
	}

	[STAThread]
	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
	public static void Main()
	{
		MainApplication application = new MainApplication();
		application.InitializeComponent();
		application.Run();
	}
}
