using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Framework.Core;
using Framework.Views;

namespace Framework;

/// <summary>
/// Last-resort handlers for the unexpected exceptions in a Belrovel WPF application.
/// Most exceptions are thrown and handled with try/catch with situation specific messages. 
/// This code handles any that are unhandled by any depth of the try/catch stack.
/// 
/// After the error is shown and logged, the process exits. A crashed process has unknown
/// integrity and writing a configuration file or network mid-state risks compounding the damage.
/// </summary>
public static class CrashHandler
{
    public const string DefaultSupportEmail = "support@belrovel.com";

    /// <summary>
    /// This is kept below SessionCloseWaitMs, 3000 against 5000, so Exit's wait normally outlasts
    /// the close.
    /// </summary>
    private const int SessionCloseMs = 3000;
    private const int SessionCloseWaitMs = 5000;

    /// <summary>
    /// Caps how long a crash off the UI thread waits for that thread to start showing the window,
    /// before the window gets a thread of its own.
    /// </summary>
    private static readonly TimeSpan UiThreadWait = TimeSpan.FromSeconds( 5 );

    private static readonly object SyncRoot = new object();
    private static string appName = "This app";
    private static string appVersion = "";
    private static string supportEmail = DefaultSupportEmail;

    private static Dispatcher? uiDispatcher;
    private static LogSession? session;
    private static Task closing = Task.CompletedTask;
    private static bool installed;

    // Set by the first fatal crash, so a second unhandled exception arriving while the window
    // is open does not stack a second dialog and second shutdown behind it.
    private static int fatalInProgress;

    /// <summary>
    /// Registers the crash handlers for this process. Call once, from the top of Main, with the
    /// same App Names as AppManager.
    /// </summary>
    /// <param name="appName">This application's name, the title of the error window and its log line</param>
    /// <param name="appVersion">This application's version, recorded with the crash</param>
    /// <param name="supportEmail">The support address for your application if different from support@belrovel.com</param>
    public static void Install( string appName, string? appVersion, string supportEmail = DefaultSupportEmail ) {
        if ( string.IsNullOrWhiteSpace( appName ) )
            throw new ArgumentException( "null or whitespace", nameof( appName ) );

        // Repeated calls update the names and support address but register the handlers only once,
        // so a crash is never handled twice.
        lock ( SyncRoot ) {
            CrashHandler.appName = appName;
            CrashHandler.appVersion = appVersion ?? "";
            CrashHandler.supportEmail = string.IsNullOrWhiteSpace( supportEmail ) ? DefaultSupportEmail : supportEmail;

            if ( installed )
                return;

            installed = true;
            // The calling thread's dispatcher becomes the UI dispatcher, so Install has to run on
            // the thread that later runs the application.
            uiDispatcher = Dispatcher.CurrentDispatcher;
        }

        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        uiDispatcher.UnhandledException += OnDispatcherUnhandledException;
    }

    /// <summary>
    /// Shows the error window for an exception that a screen is about to handle, and records
    /// it the same way a crash is recorded
    /// </summary>
    /// <param name="exception">The exception to show and record</param>
    /// <param name="ownerWindow">The WPF Window to center the dialog over, if there is one. It is used only
    /// on its own thread and while visible</param>
    public static void ShowError( Exception exception, object? ownerWindow = null ) {
        if ( exception == null )
            throw new ArgumentNullException( nameof( exception ) );

        // Recorded before the fatal check, so a report that arrives during a fatal crash is still
        // logged.
        Record( exception, CrashSource.Reported, canContinue: true );

        // A fatal crash is already taking this process down, so no second window
        if ( Volatile.Read( ref fatalInProgress ) != 0 )
            return;

        ShowDialog( exception, canContinue: true, ownerWindow as Window );
    }

    /// <summary>
    /// Shows the error window and closes the application, for an exception so unexpected that
    /// none of its state can be trusted. Does not return.
    /// </summary>
    /// <param name="exception">The exception to show and record</param>
    /// <param name="ownerWindow">Same owner rules as ShowError</param>
    public static void ShowFatalError( Exception exception, object? ownerWindow = null ) {
        if ( exception == null )
            throw new ArgumentNullException( nameof( exception ) );

        Fail( exception, CrashSource.Reported, ownerWindow as Window );
    }

    /// <summary>
    /// The AppManager's session, once there is one. Records go to Serilog.Log.Logger until
    /// then.
    /// </summary>
    internal static void AttachSession( LogSession logSession ) {
        lock ( SyncRoot )
            session = logSession;
    }

    private static void OnDispatcherUnhandledException( object sender, DispatcherUnhandledExceptionEventArgs e ) {
        // Another handler already took this exception.
        if ( e.Handled )
            return;

        // Without this flag the unhandled exception would rethrow out of Application.Run
        e.Handled = true;

        Fail( e.Exception, CrashSource.Dispatcher, ActiveWindow() );
    }

    private static void OnUnhandledException( object sender, UnhandledExceptionEventArgs e ) {
        // The runtime can pass an object that is not an Exception. It is wrapped here so it can
        // still be recorded and shown, naming the thrown type.
        var exception = e.ExceptionObject as Exception
            ?? new Exception( "An object of type " + e.ExceptionObject?.GetType().FullName + " was thrown." );

        // There is no owner, because this event can arrive on any thread.
        Fail( exception, CrashSource.AppDomain, null );
    }

    /// <summary>
    /// Recorded only, the process carries on
    /// </summary>
    private static void OnUnobservedTaskException( object sender, UnobservedTaskExceptionEventArgs e ) {
        // It is recorded with canContinue true, and no window is shown.
        Record( e.Exception, CrashSource.UnobservedTask, canContinue: true );
    }

    /// <summary>
    /// Records the crash and returns the outcome, to the session's logger if there is one
    /// </summary>
    private static CrashRecordResult Record( Exception exception, CrashSource source, bool canContinue ) {
        // AttachSession may publish the session from another thread. With no session yet, the
        // global logger is used.
        var logger = Volatile.Read( ref session )?.Logger ?? Serilog.Log.Logger;

        return CrashLog.Shared.Record( logger, exception, source, canContinue );
    }

    /// <summary>
    /// Records, keeps only the first fatal, closes the session on a background thread, then
    /// shows the error window and exits once it is closed.
    /// </summary>
    /// <param name="exception">The exception to record and show</param>
    /// <param name="source">Where the exception was intercepted</param>
    /// <param name="ownerWindow">Owner for the error window, only on the window's own thread</param>
    private static void Fail( Exception exception, CrashSource source, Window? ownerWindow ) {
        // Recorded before the first-fatal check, so every fatal exception is logged, not only the
        // one shown.
        Record( exception, source, canContinue: false );

        // Exchange sets the flag and reports whether it was already set, so exactly one caller
        // goes on to show the window and exit.
        if ( Interlocked.Exchange( ref fatalInProgress, 1 ) != 0 ) {
            //
            // A second dispatcher crash just returns to the dispatcher, which is
            // already showing the first one's window.
            //
            if ( source == CrashSource.Dispatcher ) {
                // e.Handled is already true, so returning lets the dispatcher keep pumping the
                // first crash's window.
                return;
            } else {
                //
                // Any other second crash waits for the first one's exit.
                //
                WaitForTheEnd( exception );
            }
        }

        //
        // Close the session in the background while the window is up; Exit waits for it.
        //

        var logSession = Volatile.Read( ref session );
        // Started before the window, so the close runs while the user reads the dialog. Exit waits
        // at most SessionCloseWaitMs for it.
        closing = logSession == null ? Task.CompletedTask : Task.Run( () => logSession.CloseAsync( SessionCloseMs ) );

        // Blocks until the window is closed; Exit then never returns.
        ShowDialog( exception, canContinue: false, ownerWindow );
        Exit( exception );
    }

    //
    // Give the already-failing caller the dialog and the exit, and just line up
    // behind the window thread's
    //
    private static void WaitForTheEnd( Exception exception ) {
        // Sleeping on a thread that has a dispatcher could freeze the window the first crash is
        // showing, so this thread ends the process itself.
        if ( Dispatcher.FromThread( Thread.CurrentThread ) != null )
            Exit( exception );

        // Never returns: the first crash's Exit ends the process
        Thread.Sleep( Timeout.Infinite );
    }


    //
    // FailFast rather than Exit, so no further application code runs
    //

    private static void Exit( Exception exception ) {
        try {
            // A close that hangs delays the exit by at most SessionCloseWaitMs, which is 5
            // seconds.
            closing.Wait( SessionCloseWaitMs );
        } catch ( Exception ) {
            // A faulted close still lets the exit go on
        }

        SuppressWindowsErrorReportingUi();

        // FailFast ends the process without running finally blocks or finalizers, and writes the
        // message and exception to the Windows event log.
        Environment.FailFast( appName + " closed after an unhandled " + exception.GetType().FullName + ".", exception );
    }

    private static void ShowDialog( Exception exception, bool canContinue, Window? ownerWindow ) {
        // The text is built on the calling thread before any marshaling, so the window thread only
        // displays it.
        var details = Details( exception );

        // On the window thread the window is shown right here
        var dispatcher = uiDispatcher;
        // The given owner is used only on this path; marshaled and separate-thread shows pick
        // their own owner or none.
        if ( dispatcher != null && dispatcher.CheckAccess() ) {
            Show( ownerWindow );
            return;
        }

        //
        // Off the window thread, marshal to the dispatcher, but wait only so long: a
        // dispatcher that does not pump would otherwise hang the crash report.
        //
        if ( dispatcher != null && !dispatcher.HasShutdownStarted ) {
            // Send priority puts the call ahead of work already queued on the dispatcher.
            var operation = dispatcher.BeginInvoke( DispatcherPriority.Send, new Action( () => Show( ActiveWindow() ) ) );
            // Executing means Show has started, so the modal window is up and its nested pump is
            // running.
            var status = operation.Wait( UiThreadWait );

            if ( status == DispatcherOperationStatus.Executing ) {
                //
                // The window is up: block until it is closed.
                //
                operation.Wait();
                return;
            }

            //
            // Already done, or too late to take back out of the queue: it started after the wait
            // ended, so block until its window is closed.
            //
            if ( status == DispatcherOperationStatus.Completed || !operation.Abort() ) {
                operation.Wait();
                return;
            }
        }

        // No dispatcher to use, so the window gets a thread of its own
        var thread = new Thread( () => Show() );
        // Background, so this thread alone cannot keep the process alive. STA, because WPF windows
        // require it.
        thread.IsBackground = true;
        thread.SetApartmentState( ApartmentState.STA );
        thread.Start();
        // Join blocks until the window closes, so every path returns only after the user has seen
        // the error.
        thread.Join();


        void Show( Window? owner = null ) {
            try {
                var window = new CrashWindow( appName, canContinue, details, supportEmail );

                // A null, foreign-thread or hidden owner means center on screen
                if ( owner != null && owner.CheckAccess() && owner.IsVisible ) {
                    window.Owner = owner;
                } else {
                    window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                // Modal: this returns only once the user closes the window.
                window.ShowDialog();
            } catch ( Exception ) {
                // This is the last resort path. Suppressing is because there is no better place to 
                // report and the next thing that happens is Environment.FailFast
            }
        }
    }


    /// <summary>
    /// The application's active window, else its main window. Null off the application's
    /// dispatcher thread
    /// </summary>
    private static Window? ActiveWindow() {
        try {
            var application = System.Windows.Application.Current;
            if ( application == null || !application.Dispatcher.CheckAccess() )
                return null;

            // Falls back to MainWindow, which may itself be null.
            return application.Windows.OfType<Window>().FirstOrDefault( w => w.IsActive ) ?? application.MainWindow;
        } catch {
            return null;
        }
    }

    /// <summary>
    /// The text shown in the error window, built before the window goes up
    /// </summary>
    private static string Details( Exception exception ) {
        string errorId;
        try {
            // A failure while building the signature must not stop the window from showing, so the
            // ID becomes "unknown".
            errorId = CrashReport.From( exception ).Signature;
        } catch {
            errorId = "unknown";
        }

        // Line endings are normalized: "\r\n" is first collapsed to "\n" so it does not turn into
        // "\r\r\n", then every "\n" becomes "\r\n".
        return $"{appName} {appVersion}\r\n" +
               $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC\r\n" +
               $"Error ID: {errorId}\r\n\r\n" +
               exception.ToString().Replace( "\r\n", "\n" ).Replace( "\n", "\r\n" );
    }

    // WER_FAULT_REPORTING_NO_UI: suppress the Windows error-report UI for this process
    private const uint WerFaultReportingNoUi = 0x00000020;

    [DllImport( "kernel32.dll" )]
    private static extern int WerSetFlags( uint dwFlags );

    /// <summary>
    /// Ask WER not to show its crash-report dialog for this process, before FailFast
    /// </summary>
    private static void SuppressWindowsErrorReportingUi() {
        try {
            WerSetFlags( WerFaultReportingNoUi );
        } catch ( Exception ) {
            // missing export / access denied, harmless, the process still ends
        }
    }
}
