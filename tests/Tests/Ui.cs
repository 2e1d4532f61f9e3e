using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The one Windows Forms UI thread of the test run, as a host program has (under Mono only the first
/// UI thread's message loop works): forms and recorders are made and driven on it.
/// </summary>
public static class Ui
{
    private static readonly Control Marshal = Start();

    private static Control Start()
    {
        Control marshal = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            marshal = new Control();
            marshal.CreateControl();
            ready.Set();
            Application.Run();
        }) { IsBackground = true, Name = "UI" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return marshal;
    }

    public static T Invoke<T>(Func<T> function)
    {
        T result = default(T);
        Invoke(() => { result = function(); });
        return result;
    }

    public static void Invoke(Action action)
    {
        Exception failure = null;
        Marshal.Invoke((MethodInvoker)(() =>
        {
            try { action(); }
            catch (Exception ex) { failure = ex; }
        }));
        if (failure != null)
            throw new TargetInvocationException(failure);
    }
}
