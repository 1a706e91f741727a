/*
 * Wraps a COM engine and a COM license manager for .NET, and turns the engine's
 * FrameProcessingCompleted callback into an ordinary .NET event. The ComImport classes have extern
 * members with no bodies: the runtime forwards each call to the COM object and marshals strings as
 * BSTRs and object as VARIANT. The ComEventInterface attribute routes event add and remove to
 * _IANPREngineEvents_EventProvider. On the first add, the provider looks up the engine's
 * connection point and advises one _IANPREngineEvents_SinkHelper per handler. The COM object then
 * calls each helper, and the helper invokes its stored delegate. Removing the last handler, or
 * calling Dispose, unadvises the helpers and releases the connection point.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TelraVik
{
	/// <summary>
	/// Receives callbacks for one subscribed handler. The helper is the sink object handed to
	/// IConnectionPoint.Advise. It keeps the returned cookie, which the provider's remove accessor
	/// and Dispose pass back to Unadvise. Adding the same handler twice creates two helpers, and
	/// each one is advised separately.
	/// </summary>
	[TypeLibType(TypeLibTypeFlags.FHidden)]
	[ClassInterface(ClassInterfaceType.None)]
	public sealed class _IANPREngineEvents_SinkHelper : _IANPREngineEvents
	{
		/// <summary>
		/// The provider's add accessor assigns this only after Advise has returned, so for a short
		/// moment the helper is advised while this is still null.
		/// </summary>
		public _IANPREngineEvents_FrameProcessingCompletedEventHandler m_FrameProcessingCompletedDelegate;

		/// <summary>
		/// Filled through the out parameter of Advise. Unadvise needs this exact value to detach
		/// this helper and no other.
		/// </summary>
		public int m_dwCookie;

		/// <summary>
		/// If a callback arrives in the gap between Advise and the delegate assignment, the null
		/// check drops it without raising anything.
		/// </summary>
		public void FrameProcessingCompleted(int customData, bool bPlateDetected)
		{
			if (this.m_FrameProcessingCompletedDelegate != null)
			{
				this.m_FrameProcessingCompletedDelegate(customData, bPlateDetected);
			}
		}

		/// <summary>
		/// The constructor is internal, so helpers are created only within this assembly, as the
		/// provider's add accessor does. Both assignments only restate the default field values.
		/// </summary>
		internal _IANPREngineEvents_SinkHelper()
		{
			this.m_dwCookie = 0;
			this.m_FrameProcessingCompletedDelegate = null;
		}
	}

    /// <summary>
    /// Its parameter list matches _IANPREngineEvents.FrameProcessingCompleted, so the sink helper
    /// can pass both arguments through unchanged.
    /// </summary>
    [ComVisible(false)]
    public delegate void _IANPREngineEvents_FrameProcessingCompletedEventHandler([In] int customData, [In] bool bPlateDetected);

    /// <summary>
    /// A dispatch-only source interface. The provider's Init passes its GUID to
    /// FindConnectionPoint, so the GUID must match the connection point that the engine exposes.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    [Guid("50AC6D97-A68A-4FD0-AAEF-B407217CC580")]
    public interface _IANPREngineEvents
    {
        /// <summary>
        /// The engine reaches this method through IDispatch using DispId 1. PreserveSig stops the
        /// runtime from turning an HRESULT into an exception.
        /// </summary>
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [PreserveSig]
        void FrameProcessingCompleted([In] int customData, [In] bool bPlateDetected);
    }

    /// <summary>
    /// Its GUID is shared with ANPREngine, so both names refer to the same COM interface. Every
    /// call is bound by its DispId.
    /// </summary>
    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FNonExtensible)]
    [Guid("6792EB63-44F3-436D-AF22-790727FA15F6")]
    public interface IANPREngine
    {
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void ReadFromFile([MarshalAs(UnmanagedType.BStr)] string fileName, int customData);

        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void ReadFromBitmap(int hBmp, int customData);

        [DispId(3)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void ReadFromDIB(int hDIB, int customData);

        /// <summary>
        /// UnmanagedType.Struct on an object parameter marshals it as a VARIANT. The length goes in
        /// separately as dataLen.
        /// </summary>
        [DispId(4)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void ReadFromMemFile([MarshalAs(UnmanagedType.Struct)] object fileData, int dataLen, int customData);

        [DispId(9)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void SetScanRectangle(int left, int top, int right, int bottom);

        [DispId(12)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void SetCountryCode([MarshalAs(UnmanagedType.BStr)] string countryCode);

        [DispId(14)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void Init(bool bVideo);

        /// <summary>
        /// Because the parameter is a ref BSTR, the caller's string goes in and whatever string the
        /// COM side writes is copied back into errorText.
        /// </summary>
        [DispId(19)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetLastErrorText([MarshalAs(UnmanagedType.BStr)] ref string errorText);

        /// <summary>
        /// pBuffer carries a raw memory address as a 64-bit integer. The memory it points to must
        /// stay valid and unmoved for the whole call, because the marshaler copies nothing behind
        /// it.
        /// </summary>
        [DispId(20)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void ReadFromBuffer(long pBuffer, int width, int height, int stride, int bpp, int customData);

        [DispId(21)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void SetMaskFromFile([MarshalAs(UnmanagedType.BStr)] string imageFileName);

        [DispId(22)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void SetMaskFromBitmap(int hBitmap);

        [DispId(27)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void Reset();

        [DispId(30)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void SetXOption([MarshalAs(UnmanagedType.BStr)] string optionName, [MarshalAs(UnmanagedType.BStr)] string value);

        /// <summary>
        /// Takes the same arguments as ReadFromBuffer plus a bufferFormat from
        /// ImageBufferFormatEnum, which is placed before customData.
        /// </summary>
        [DispId(31)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void ReadFromBuffer2([In] long pBuffer, int width, int height, int stride, int bpp, ImageBufferFormatEnum bufferFormat, int customData);
    }

    /// <summary>
    /// Because of the CoClass attribute, "new ANPREngine()" creates an ANPREngineClass. Because
    /// this interface also inherits _IANPREngineEvents_Event, handlers can be attached through the
    /// interface type.
    /// </summary>
    [ComImport]
    [Guid("6792EB63-44F3-436D-AF22-790727FA15F6")]
    [CoClass(typeof(ANPREngineClass))]
    public interface ANPREngine : IANPREngine, _IANPREngineEvents_Event
    {
    }

    /// <summary>
    /// ComEventInterface ties this event to _IANPREngineEvents_EventProvider. The runtime builds
    /// the provider around the COM object, which then acts as the connection point container.
    /// </summary>
    [ComVisible(false)]
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    [ComEventInterface(typeof(_IANPREngineEvents), typeof(_IANPREngineEvents_EventProvider))]
    public interface _IANPREngineEvents_Event
    {
        event _IANPREngineEvents_FrameProcessingCompletedEventHandler FrameProcessingCompleted;
    }

    /// <summary>
    /// These are the values accepted by the bufferFormat parameter of ReadFromBuffer2.
    /// </summary>
    public enum ImageBufferFormatEnum
    {
        IBF_Unknown = 0,
        IBF_RGB = 1,
        IBF_GRAYSCALE = 2,
        IBF_YUV = 3,
    }

    public enum ImageContrastLevelEnum
    {
        ICL_Unknown = 0,
        ICL_Low = 1,
        ICL_Medium = 2,
        ICL_High = 3,
    }

    /// <summary>
    /// Lower nonzero values mean better confidence, from 1 for CL_Excellent to 5 for CL_Poor.
    /// CL_Unknown is 0, so a plain numeric "less is better" comparison ranks Unknown above
    /// Excellent.
    /// </summary>
    public enum ConfidenceLevelEnum
    {
        CL_Unknown = 0,
        CL_Excellent = 1,
        CL_Good = 2,
        CL_Moderate = 3,
        CL_Fair = 4,
        CL_Poor = 5,
    }

    /// <summary>
    /// The string lists source interfaces by full name, each ending in \0, and the doubled \0
    /// closes the list. The Guid is the class ID the runtime uses to create the COM object.
    /// </summary>
    [ComImport]
    [ComSourceInterfaces("TelraVik._IANPREngineEvents\0\0")]
    [Guid("E5B05BDF-0472-4235-9653-368A2E749FF3")]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [ClassInterface(ClassInterfaceType.None)]
    public class ANPREngineClass : IANPREngine, ANPREngine, _IANPREngineEvents_Event
    {
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void ReadFromFile([MarshalAs(UnmanagedType.BStr)] string fileName, int customData);

        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void ReadFromBitmap(int hBmp, int customData);

        [DispId(3)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void ReadFromDIB(int hDIB, int customData);

        [DispId(4)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void ReadFromMemFile([MarshalAs(UnmanagedType.Struct)] object fileData, int dataLen, int customData);

        [DispId(9)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void SetScanRectangle(int left, int top, int right, int bottom);

        [DispId(12)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void SetCountryCode([MarshalAs(UnmanagedType.BStr)] string countryCode);

        [DispId(14)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void Init(bool bVideo);

        [DispId(19)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void GetLastErrorText([MarshalAs(UnmanagedType.BStr)] ref string errorText);

        [DispId(20)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void ReadFromBuffer(long pBuffer, int width, int height, int stride, int bpp, int customData);

        [DispId(21)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void SetMaskFromFile([MarshalAs(UnmanagedType.BStr)] string imageFileName);

        [DispId(22)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void SetMaskFromBitmap(int hBitmap);

        [DispId(27)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void Reset();

        [DispId(30)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void SetXOption([MarshalAs(UnmanagedType.BStr)] string optionName, [MarshalAs(UnmanagedType.BStr)] string value);

        [DispId(31)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void ReadFromBuffer2([In] long pBuffer, int width, int height, int stride, int bpp, ImageBufferFormatEnum bufferFormat, int customData);

        /// <summary>
        /// Adding or removing a handler here goes through the event provider named by
        /// ComEventInterface, not through a field.
        /// </summary>
        public virtual extern event _IANPREngineEvents_FrameProcessingCompletedEventHandler FrameProcessingCompleted;
    }

    /// <summary>
    /// This is a dual interface, and its GUID is shared with LicManager. Every member is called
    /// through the COM object by DispId.
    /// </summary>
    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FNonExtensible)]
    [Guid("11F82B1C-CBAB-4AB2-9870-7B1EF80321BB")]
    public interface ILicManager
    {
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void AddLicenseKey([MarshalAs(UnmanagedType.BStr)] string licenseKey);

        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void ActivateLicenseOnline([MarshalAs(UnmanagedType.BStr)] string licenseKey, [MarshalAs(UnmanagedType.BStr)] ref string errorMessage);

        [DispId(3)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetActivationLink([MarshalAs(UnmanagedType.BStr)] string licenseKey, [MarshalAs(UnmanagedType.BStr)] ref string ActivationLink);

        [DispId(4)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void SetActivationCode([MarshalAs(UnmanagedType.BStr)] string ActivationCode);

        [DispId(6)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void SetDeveloperLicenseKey([MarshalAs(UnmanagedType.BStr)] string devLicKey);

        /// <summary>
        /// The COM DATE value is converted to a DateTime by the default interop marshaling.
        /// </summary>
        [DispId(7)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        DateTime GetRuntimeLicenseExpDate();

        [DispId(8)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string RequestTrialLicenseKey();

        /// <summary>
        /// The out parameter comes before the input email here. This order follows the COM
        /// signature and must not be swapped.
        /// </summary>
        [DispId(9)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void RequestTrialLicenseKeyEmail([MarshalAs(UnmanagedType.BStr)] out string licenseKey, [MarshalAs(UnmanagedType.BStr), In] string email);

        [DispId(11)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void DeactivateLicense([MarshalAs(UnmanagedType.BStr)] string licenseKey);

        [DispId(12)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetXValue(int valueID, [MarshalAs(UnmanagedType.BStr)] ref string value);
    }

    /// <summary>
    /// Through CoClass, "new LicManager()" creates a LicManagerClass.
    /// </summary>
    [ComImport]
    [Guid("11F82B1C-CBAB-4AB2-9870-7B1EF80321BB")]
    [CoClass(typeof(LicManagerClass))]
    public interface LicManager : ILicManager
    {
    }

    /// <summary>
    /// Every nonzero value is a distinct power of two, so a combined value splits in only one way,
    /// for example 5 is LT_Developer plus LT_Runtime. The enum has no Flags attribute, so ToString
    /// on 5 gives "5" instead of the names.
    /// </summary>
    public enum LicenseTypeEnum
    {
        LT_Undefined = 0,
        LT_Developer = 1,
        LT_DeveloperSIM = 2,
        LT_Runtime = 4,
        LT_RuntimeSIM = 8,
        LT_URuntime = 16,
        LT_URuntimeSIM = 32,
        LT_Runtime2 = 64,
    }

    /// <summary>
    /// The Guid is the class ID used when the runtime creates the COM object.
    /// </summary>
    [ComImport]
    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [Guid("9C01C32C-16D2-4024-8A5F-77452571D2F3")]
    public class LicManagerClass : ILicManager, LicManager
    {
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void AddLicenseKey([MarshalAs(UnmanagedType.BStr)] string licenseKey);

        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void ActivateLicenseOnline([MarshalAs(UnmanagedType.BStr)] string licenseKey, [MarshalAs(UnmanagedType.BStr)] ref string errorMessage);

        [DispId(3)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void GetActivationLink([MarshalAs(UnmanagedType.BStr)] string licenseKey, [MarshalAs(UnmanagedType.BStr)] ref string ActivationLink);

        [DispId(4)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void SetActivationCode([MarshalAs(UnmanagedType.BStr)] string ActivationCode);

        [DispId(6)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void SetDeveloperLicenseKey([MarshalAs(UnmanagedType.BStr)] string devLicKey);

        [DispId(7)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern DateTime GetRuntimeLicenseExpDate();

        [DispId(8)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string RequestTrialLicenseKey();

        [DispId(9)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void RequestTrialLicenseKeyEmail([MarshalAs(UnmanagedType.BStr)] out string licenseKey, [MarshalAs(UnmanagedType.BStr), In] string email);

        [DispId(11)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void DeactivateLicense([MarshalAs(UnmanagedType.BStr)] string licenseKey);

        [DispId(12)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void GetXValue(int valueID, [MarshalAs(UnmanagedType.BStr)] ref string value);
    }

    public enum PlateColorSchemaEnum
    {
        PCS_Unknown = 0,
        PCS_BlackOnWhite = 1,
        PCS_WhiteOnBlack = 2,
        PCS_All = 3,
    }

    /// <summary>
    /// Numeric order does not follow the names. PM_Night is 3 and PM_Mode3 is 4, so store and send
    /// the named value, not its position.
    /// </summary>
    public enum PreciseModeEnum
    {
        PM_Normal = 0,
        PM_Mode1 = 1,
        PM_Mode2 = 2,
        PM_Night = 3,
        PM_Mode3 = 4,
    }

	/// <summary>
	/// Manages every subscription to FrameProcessingCompleted for one engine. All changes to the
	/// shared state happen under a lock on the provider instance.
	/// </summary>
	internal sealed class _IANPREngineEvents_EventProvider : _IANPREngineEvents_Event, IDisposable
	{
		/// <summary>
		/// Set only in the constructor. It is the only source of m_ConnectionPoint, and it is kept
		/// so that Init can run again after a teardown.
		/// </summary>
		private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;

		/// <summary>
		/// Holds one helper per active subscription, in the order handlers were added. It is null
		/// before the first add and again after the last remove or Dispose.
		/// </summary>
		private System.Collections.ArrayList m_aEventSinkHelpers;

		/// <summary>
		/// Null means not connected yet or already torn down. The add accessor checks it to decide
		/// whether to run Init again.
		/// </summary>
		private System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;

		/// <summary>
		/// Called only from add, under the lock. A failing HRESULT from FindConnectionPoint
		/// surfaces as an exception, and in that case the handler is not registered.
		/// </summary>
		private void Init()
		{
			Guid guid = typeof(_IANPREngineEvents).GUID;
			this.m_ConnectionPointContainer.FindConnectionPoint(ref guid, out this.m_ConnectionPoint);
			this.m_aEventSinkHelpers = new System.Collections.ArrayList();
		}

		public event _IANPREngineEvents_FrameProcessingCompletedEventHandler FrameProcessingCompleted
		{
			add
			{
				// lockTaken ensures Exit runs only if Enter actually took the lock, even if Enter
				// throws.
				bool lockTaken = false;
				try
				{
					System.Threading.Monitor.Enter(this, ref lockTaken);
					if (this.m_ConnectionPoint == null)
					{
						this.Init();
					}
					_IANPREngineEvents_SinkHelper sinkHelper = new _IANPREngineEvents_SinkHelper();
					// Advise runs before the helper is added to the list. If Advise throws,
					// nothing is recorded, so there is never a cookie to unadvise.
					this.m_ConnectionPoint.Advise(sinkHelper, out sinkHelper.m_dwCookie);
					sinkHelper.m_FrameProcessingCompletedDelegate = value;
					this.m_aEventSinkHelpers.Add(sinkHelper);
				}
				finally
				{
					if (lockTaken)
					{
						System.Threading.Monitor.Exit(this);
					}
				}
			}
			// Only the first helper whose delegate equals value is removed. If handler h was added
			// twice, one removal unadvises one helper and h still fires once. Removing a handler
			// that was never added does nothing.
			remove
			{
				bool lockTaken = false;
				try
				{
					System.Threading.Monitor.Enter(this, ref lockTaken);
					if (this.m_aEventSinkHelpers != null)
					{
						int count = this.m_aEventSinkHelpers.Count;
						for (int i = 0; i < count; i++)
						{
							_IANPREngineEvents_SinkHelper sinkHelper = (_IANPREngineEvents_SinkHelper)this.m_aEventSinkHelpers[i];
							if (sinkHelper.m_FrameProcessingCompletedDelegate != null && sinkHelper.m_FrameProcessingCompletedDelegate.Equals(value))
							{
								// The helper is taken out of the list before Unadvise. If Unadvise
								// throws, the list already no longer refers to it.
								this.m_aEventSinkHelpers.RemoveAt(i);
								this.m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
								// count was read before RemoveAt. A count of 1 therefore means the
								// list is now empty, so the connection point is released and the
								// next add calls Init again.
								if (count <= 1)
								{
									Marshal.ReleaseComObject(this.m_ConnectionPoint);
									this.m_ConnectionPoint = null;
									this.m_aEventSinkHelpers = null;
								}
								// The loop stops after the first match, because RemoveAt shifts
								// later items and count is now out of date.
								break;
							}
						}
					}
				}
				finally
				{
					if (lockTaken)
					{
						System.Threading.Monitor.Exit(this);
					}
				}
			}
		}

		/// <summary>
		/// The cast throws InvalidCastException when the object is not a connection point
		/// container. The connection point itself is looked up only on the first add.
		/// </summary>
		public _IANPREngineEvents_EventProvider(object connectionPointContainer)
		{
			this.m_ConnectionPointContainer = (System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)connectionPointContainer;
		}

		~_IANPREngineEvents_EventProvider()
		{
			// Once runtime shutdown has begun, the finalizer skips teardown completely. Otherwise
			// it does the same work as Dispose.
			if (!Environment.HasShutdownStarted)
			{
				this.Dispose();
			}
		}

		/// <summary>
		/// Safe to call more than once: after the first teardown m_ConnectionPoint is null, and
		/// only the call to SuppressFinalize runs again.
		/// </summary>
		public void Dispose()
		{
			bool lockTaken = false;
			try
			{
				System.Threading.Monitor.Enter(this, ref lockTaken);
				if (this.m_ConnectionPoint != null)
				{
					// The list is never null here, because Init sets it right after the connection
					// point, and every teardown clears both together.
					foreach (_IANPREngineEvents_SinkHelper sinkHelper in this.m_aEventSinkHelpers)
					{
						this.m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
					}
					Marshal.ReleaseComObject(this.m_ConnectionPoint);
					this.m_ConnectionPoint = null;
					this.m_aEventSinkHelpers = null;
				}
			}
			finally
			{
				if (lockTaken)
				{
					System.Threading.Monitor.Exit(this);
				}
			}
			// Called after the lock is released, so the finalizer does not run again once teardown
			// has completed on this path.
			GC.SuppressFinalize(this);
		}
	}
}
