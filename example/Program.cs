/*
 * Prints, for each image file named on the command line, whether the engine detected a plate in
 * it. The event provider is built by reflection, and a handler maps each completion back to its
 * file by index. Read failures print the engine's last error text, and at the end the handler is
 * removed and the provider disposed.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using TelraVik;

// Reads plates from the image files named on the command line.
public static class Program
{
    public static void Main(string[] args)
    {
        ANPREngine engine = new ANPREngine();
        // On Windows the runtime makes the event provider; on Mono the caller does.
        var attribute = (ComEventInterfaceAttribute)typeof(_IANPREngineEvents_Event).GetCustomAttributes(typeof(ComEventInterfaceAttribute), false)[0];
        var events = (_IANPREngineEvents_Event)Activator.CreateInstance(attribute.EventProvider, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new object[] { engine }, null);
        // customData is the loop index given to ReadFromFile, so the second file, read with 1,
        // prints as args[1].
        _IANPREngineEvents_FrameProcessingCompletedEventHandler handler = (customData, bPlateDetected) =>
            Console.WriteLine(args[customData] + ": " + (bPlateDetected ? "plate detected" : "no plate"));
        events.FrameProcessingCompleted += handler;
        engine.Init(false);
        for (int i = 0; i < args.Length; i++)
        {
            try
            {
                engine.ReadFromFile(args[i], i);
            }
            catch (COMException)
            {
                string errorText = null;
                engine.GetLastErrorText(ref errorText);
                Console.WriteLine(args[i] + ": " + errorText);
            }
        }
        events.FrameProcessingCompleted -= handler;
        ((IDisposable)events).Dispose();
    }
}
