/*
 * Supplies localized text and images to the UI. The partial Resource class looks up strings and
 * byte arrays by key from ResourceManager under resourceCulture each time a property is read.
 * TranslateExtension turns a literal key into translated text, and TranslateValueExtension does
 * the same for a bound data value. Both keep their text current by reacting to
 * res.localizationEvent. The first sets a CLR property on a FrameworkElement directly; every other
 * case goes through bindings on the shared TranslationSource.Revision counter, whose change makes
 * WPF run the converters again.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace ZenbeRel;

internal partial class Resource
{
	/// <summary>
	/// Each getter calls GetString when it is read, not once, so it returns the text for whatever
	/// resourceCulture holds at that moment. ResourceManager returns null when a key is absent
	/// rather than throwing.
	/// </summary>
	internal static string Wallmounted2Rows9Cylinders => ResourceManager.GetString("Wallmounted2Rows9Cylinders", resourceCulture);

	internal static string Wallmounted3Rows12Cylinders => ResourceManager.GetString("Wallmounted3Rows12Cylinders", resourceCulture);

	internal static string Wallmounted3Rows15Cylinders => ResourceManager.GetString("Wallmounted3Rows15Cylinders", resourceCulture);

	internal static string Wallmounted3Rows18Cylinders => ResourceManager.GetString("Wallmounted3Rows18Cylinders", resourceCulture);

	internal static string Wallmounted3Rows3Cylinders => ResourceManager.GetString("Wallmounted3Rows3Cylinders", resourceCulture);

	internal static string Wallmounted3Rows6Cylinders => ResourceManager.GetString("Wallmounted3Rows6Cylinders", resourceCulture);

	internal static string Wallmounted3Rows9Cylinders => ResourceManager.GetString("Wallmounted3Rows9Cylinders", resourceCulture);

	/// <summary>
	/// The resource key keeps punctuation such as ':' and '.', which the property name replaces
	/// with '_' or drops, so the key must be copied exactly and not rebuilt from the property name.
	/// </summary>
	internal static string Warning_Increasedareawillrequirehigherconcentrations => ResourceManager.GetString("Warning:Increasedareawillrequirehigherconcentrations", resourceCulture);

	internal static string Warning_Nonozzles_orcaps_weredetected_ => ResourceManager.GetString("Warning:Nonozzles(orcaps)weredetected.", resourceCulture);

	internal static string Warning_Pleasecorrectdirectionofsprayforthe180degreenozzles_ => ResourceManager.GetString("Warning:Pleasecorrectdirectionofsprayforthe180degreenozzles.", resourceCulture);

	internal static string WarningsignsinEnglish => ResourceManager.GetString("WarningsignsinEnglish", resourceCulture);

	internal static string WarningsignsinFrench => ResourceManager.GetString("WarningsignsinFrench", resourceCulture);

	internal static string WarningsignsinSpanish => ResourceManager.GetString("WarningsignsinSpanish", resourceCulture);

	internal static string WarningtheinformationinthecurentCAAprojectdoesnotmatchthecurrentRevitdocument_Continuingwillcausethepipeandnozzledatatobeupdated_ => ResourceManager.GetString("WarningtheinformationinthecurentCAAprojectdoesnotmatchthecurrentRevitdocument.Continuingwillcausethepipeandnozzledatatobeupdated.", resourceCulture);

	internal static string WaterMist => ResourceManager.GetString("WaterMist", resourceCulture);

	internal static string WaterSupply => ResourceManager.GetString("WaterSupply", resourceCulture);

	/// <summary>
	/// GetObject returns the stored object, and the cast makes a non-byte-array resource throw
	/// InvalidCastException, while an absent key gives null.
	/// </summary>
	internal static byte[] webpage
	{
		get
		{
			object @object = ResourceManager.GetObject("webpage", resourceCulture);
			return (byte[])@object;
		}
	}

	internal static string Welcome => ResourceManager.GetString("Welcome", resourceCulture);

	internal static string WelcometotheVikinginstallation => ResourceManager.GetString("WelcometotheVikinginstallation", resourceCulture);

	internal static string Weld => ResourceManager.GetString("Weld", resourceCulture);

	/// <summary>
	/// The Weld_* entries come in plain and _Hover pairs, which a caller reads separately for the
	/// normal and hovered states.
	/// </summary>
	internal static byte[] Weld_AddLine
	{
		get
		{
			object @object = ResourceManager.GetObject("Weld_AddLine", resourceCulture);
			return (byte[])@object;
		}
	}

	internal static byte[] Weld_AddLine_Hover
	{
		get
		{
			object @object = ResourceManager.GetObject("Weld_AddLine_Hover", resourceCulture);
			return (byte[])@object;
		}
	}

	internal static byte[] Weld_AddOutlet
	{
		get
		{
			object @object = ResourceManager.GetObject("Weld_AddOutlet", resourceCulture);
			return (byte[])@object;
		}
	}

	internal static byte[] Weld_AddOutlet_Hover
	{
		get
		{
			object @object = ResourceManager.GetObject("Weld_AddOutlet_Hover", resourceCulture);
			return (byte[])@object;
		}
	}

	internal static byte[] Weld_AddPiece
	{
		get
		{
			object @object = ResourceManager.GetObject("Weld_AddPiece", resourceCulture);
			return (byte[])@object;
		}
	}

	internal static byte[] Weld_AddPiece_Hover
	{
		get
		{
			object @object = ResourceManager.GetObject("Weld_AddPiece_Hover", resourceCulture);
			return (byte[])@object;
		}
	}

	internal static string Welded => ResourceManager.GetString("Welded", resourceCulture);

	internal static string WetAlarmValve => ResourceManager.GetString("WetAlarmValve", resourceCulture);

	internal static string Whencuttingpipe_clicktowardsthesideyouwanttocutfrom_ => ResourceManager.GetString("Whencuttingpipe,clicktowardsthesideyouwanttocutfrom.", resourceCulture);

	internal static string Whenyoufinishconfiguring_theavailablevalvefamilieswillbeshownhere_youcanthenclickonthevalveyouwantanditwillbeinsertedintoyourproject_ => ResourceManager.GetString("Whenyoufinishconfiguring,theavailablevalvefamilieswillbeshownhere,youcanthenclickonthevalveyouwantanditwillbeinsertedintoyourproject.", resourceCulture);

	internal static string Width => ResourceManager.GetString("Width", resourceCulture);

	/// <summary>
	/// The text holds a {0} placeholder, so callers must pass it through string.Format with one
	/// argument.
	/// </summary>
	internal static string Withthevolumeofyourroom_s_using_0__youwillneed_ => ResourceManager.GetString("Withthevolumeofyourroom(s)using{0},youwillneed:", resourceCulture);

	internal static byte[] Wizard_Icon
	{
		get
		{
			object @object = ResourceManager.GetObject("Wizard_Icon", resourceCulture);
			return (byte[])@object;
		}
	}

	internal static byte[] Wizard_Icon_H
	{
		get
		{
			object @object = ResourceManager.GetObject("Wizard_Icon_H", resourceCulture);
			return (byte[])@object;
		}
	}

	internal static string Yesforanewzone__0_Notorenameexistingzone_ => ResourceManager.GetString("Yesforanewzone.{0}Notorenameexistingzone.", resourceCulture);

	internal static string Youarenowreadytorunthesystemcalculations_ => ResourceManager.GetString("Youarenowreadytorunthesystemcalculations.", resourceCulture);

	internal static string Youaretryingto_saveas_tothecurrentproject_Pleaseselectadifferentfilename_ => ResourceManager.GetString("Youaretryingto\"saveas\"tothecurrentproject.Pleaseselectadifferentfilename.", resourceCulture);

	internal static string Youcancreateroomsintheroomtaborselectaroomusingtheroompickwizard_ => ResourceManager.GetString("Youcancreateroomsintheroomtaborselectaroomusingtheroompickwizard.", resourceCulture);

	internal static string Youcannothaveduplicatestartandendnodes => ResourceManager.GetString("Youcannothaveduplicatestartandendnodes", resourceCulture);

	internal static string YoucannowcreateasubmittalreportorcreateRevitschedulesforuseinsheets_ => ResourceManager.GetString("YoucannowcreateasubmittalreportorcreateRevitschedulesforuseinsheets.", resourceCulture);

	internal static string Youhavenonozzlesdefined => ResourceManager.GetString("Youhavenonozzlesdefined", resourceCulture);

	internal static string Youhavesomeerrorsinyourpipenetwork_ => ResourceManager.GetString("Youhavesomeerrorsinyourpipenetwork.", resourceCulture);

	internal static string Youmustdefinerooms_volume_beforeplacingacontainer_ => ResourceManager.GetString("Youmustdefinerooms(volume)beforeplacingacontainer.", resourceCulture);

	internal static string Youmustimplementmaster_slavetriggeringwhenyouhavebetween7and102cylinders => ResourceManager.GetString("Youmustimplementmaster/slavetriggeringwhenyouhavebetween7and102cylinders", resourceCulture);

	internal static string Youneedtocreateapipenetwork_ => ResourceManager.GetString("Youneedtocreateapipenetwork.", resourceCulture);

	internal static string Youneedtodefineavolumebeforeyoucanrunthesystemcalculations_ => ResourceManager.GetString("Youneedtodefineavolumebeforeyoucanrunthesystemcalculations.", resourceCulture);

	internal static string YouneedtogetthepipenetworkfromRevitbyclickingonthetraceiconintheribbon_ => ResourceManager.GetString("YouneedtogetthepipenetworkfromRevitbyclickingonthetraceiconintheribbon.", resourceCulture);

	internal static string Youneedtoselectavalidcontainer_ => ResourceManager.GetString("Youneedtoselectavalidcontainer.", resourceCulture);

	internal static string Youprobablyjustconnectedacouplingtoacoupling_verifyinmodel_ => ResourceManager.GetString("Youprobablyjustconnectedacouplingtoacoupling,verifyinmodel.", resourceCulture);

	internal static string Yourmanifoldlengthiszero_ => ResourceManager.GetString("Yourmanifoldlengthiszero.", resourceCulture);

	internal static string Yoursystemhasamanifold_butyouhavenotrunthestoragelayoutgeneratortocreatethemanifoldmaterials_Doyouwanttocontinueanyway_ => ResourceManager.GetString("Yoursystemhasamanifold,butyouhavenotrunthestoragelayoutgeneratortocreatethemanifoldmaterials.Doyouwanttocontinueanyway?", resourceCulture);

	internal static string YouwillneedtorestartRevittoseetheVikingaddins => ResourceManager.GetString("YouwillneedtorestartRevittoseetheVikingaddins", resourceCulture);

	internal static string Zone => ResourceManager.GetString("Zone", resourceCulture);

	/// <summary>
	/// Two placeholders, {0} then {1}, so formatting needs two arguments in that order.
	/// </summary>
	internal static string Zone_0_has_1_ => ResourceManager.GetString("Zone{0}has{1}", resourceCulture);

	internal static string ZoneInformation => ResourceManager.GetString("ZoneInformation", resourceCulture);

	internal static string Zonename => ResourceManager.GetString("Zonename", resourceCulture);

	internal static string Zonenamescannotbeblank => ResourceManager.GetString("Zonenamescannotbeblank", resourceCulture);

	internal static string Zonewithlargestvolume => ResourceManager.GetString("Zonewithlargestvolume", resourceCulture);

	internal static string ZoomCameraScrollwheel_trackpadscrolling => ResourceManager.GetString("ZoomCameraScrollwheel/trackpadscrolling", resourceCulture);

	internal static string ZoomExtentsCtrl_E => ResourceManager.GetString("ZoomExtentsCtrl+E", resourceCulture);
}
/// <summary>
/// Markup extension that turns its Text key into translated text and refreshes it after each
/// localization event.
/// </summary>
public sealed class TranslateExtension : System.Windows.Markup.MarkupExtension
{
	/// <summary>
	/// Shared change source for every fallback binding. Its Revision value itself is never read by
	/// the converters and only serves to make WPF re-evaluate them.
	/// </summary>
	internal sealed class TranslationSource : INotifyPropertyChanged
	{
		/// <summary>
		/// The private constructor and this single instance mean the handler is attached to
		/// res.localizationEvent just once for the process, and nothing detaches it.
		/// </summary>
		public static readonly TranslationSource Instance = new TranslationSource();

		public int Revision { get; private set; }

		public event PropertyChangedEventHandler PropertyChanged;

		private TranslationSource()
		{
			res.localizationEvent += delegate
			{
				// Bumping the counter and raising PropertyChanged with the exact name "Revision"
				// is what makes each binding on this source run its converter again; a different
				// name string would leave the UI showing old text.
				Revision++;
				this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Revision"));
			};
		}
	}

	/// <summary>
	/// Translates the key given as ConverterParameter and ignores the bound Revision value, which
	/// acts only as a trigger.
	/// </summary>
	private sealed class LiteralTranslationConverter : System.Windows.Data.IValueConverter
	{
		private static object BindingDoNothing => System.Windows.Data.Binding.DoNothing;

		public object Convert(object value, Type type, object parameter, CultureInfo culture)
		{
			// The parameter is cast to string, so ConverterParameter must be a string or null; any
			// other type throws here.
			return res.Str((string)parameter);
		}

		public object ConvertBack(object value, Type type, object parameter, CultureInfo culture)
		{
			// Bindings are OneWay, so nothing is pushed back to the source.
			return BindingDoNothing;
		}
	}

	public string Text { get; set; }

	/// <summary>
	/// Receives the positional argument written in markup, which is used as the translation key.
	/// </summary>
	public TranslateExtension(string text)
	{
		Text = text;
	}

	public override object ProvideValue(IServiceProvider serviceProvider)
	{
		System.Windows.Markup.IProvideValueTarget obj = serviceProvider.GetService(typeof(System.Windows.Markup.IProvideValueTarget)) as System.Windows.Markup.IProvideValueTarget;
		// TargetProperty is a PropertyInfo only for a plain CLR property. For a dependency
		// property, or when TargetObject is not a FrameworkElement (as inside templates), a cast
		// yields null and control falls through to the binding below.
		PropertyInfo propertyInfo = obj?.TargetProperty as PropertyInfo;
		FrameworkElement frameworkElement = obj?.TargetObject as FrameworkElement;
		if (propertyInfo != null && frameworkElement != null)
		{
			// Dispatcher.Invoke performs the property set on the element's own thread, whichever
			// thread raises the event. The argument the event passes is ignored, and the text is
			// looked up again through res.Str.
			res.localizationEventDelegate refresh = delegate
			{
				frameworkElement.Dispatcher.Invoke(delegate
				{
					propertyInfo.SetValue(frameworkElement, res.Str(Text), null);
				});
			};
			// Detaching before attaching keeps one subscription even when Loaded fires several
			// times. The immediate refresh picks up a culture change that happened while the
			// element was unloaded.
			frameworkElement.Loaded += delegate
			{
				res.localizationEvent -= refresh;
				res.localizationEvent += refresh;
				refresh(res.getCulture());
			};
			// Detaching on Unloaded stops the event from holding on to, or updating, an element
			// that has left the tree. The next Loaded attaches it again.
			frameworkElement.Unloaded += delegate
			{
				res.localizationEvent -= refresh;
			};
			// The initial value is returned now, and later updates come only from refresh.
			return res.Str(Text);
		}
		// The binding's ProvideValue yields a BindingExpression for a real dependency property
		// target, or the binding itself when the target is a shared template placeholder.
		return new System.Windows.Data.Binding("Revision")
		{
			Source = TranslationSource.Instance,
			Converter = new LiteralTranslationConverter(),
			ConverterParameter = Text,
			Mode = System.Windows.Data.BindingMode.OneWay
		}.ProvideValue(serviceProvider);
	}
}
/// <summary>
/// Like TranslateExtension, but the key comes from a data-bound path instead of a literal.
/// </summary>
public sealed class TranslateValueExtension : System.Windows.Markup.MarkupExtension
{
	private sealed class ValueTranslationConverter : System.Windows.Data.IMultiValueConverter
	{
		public object Convert(object[] values, Type type, object parameter, CultureInfo culture)
		{
			// A missing value, UnsetValue (given while the path cannot be resolved) or null
			// produces an empty string rather than a lookup.
			if (values.Length == 0 || values[0] == System.Windows.DependencyProperty.UnsetValue || values[0] == null)
			{
				return string.Empty;
			}
			// The value is turned into a string under the binding culture and used as the key, so
			// a bound 5 becomes the key "5" and an enum value becomes its name.
			return res.Str(System.Convert.ToString(values[0], culture));
		}

		public object[] ConvertBack(object value, Type[] types, object parameter, CultureInfo culture)
		{
			// Returns one DoNothing per source binding, so both the data source and Revision are
			// left untouched.
			return types.Select((Type t) => System.Windows.Data.Binding.DoNothing).ToArray();
		}
	}

	public string Path { get; set; }

	public TranslateValueExtension(string path)
	{
		Path = path;
	}

	/// <summary>
	/// The first child binding resolves path against the target's DataContext, and the second
	/// watches Revision. A change to either reruns the converter, which reads only values[0]. The
	/// order of the two bindings must stay as it is.
	/// </summary>
	internal static System.Windows.Data.MultiBinding CreateBinding(string path)
	{
		return new System.Windows.Data.MultiBinding
		{
			Mode = System.Windows.Data.BindingMode.OneWay,
			Converter = new ValueTranslationConverter(),
			Bindings =
			{
				new System.Windows.Data.Binding(path),
				new System.Windows.Data.Binding("Revision")
				{
					Source = TranslateExtension.TranslationSource.Instance
				}
			}
		};
	}

	public override object ProvideValue(IServiceProvider serviceProvider)
	{
		// A new MultiBinding is built for every use, so each target has its own converter and
		// child bindings.
		return CreateBinding(Path).ProvideValue(serviceProvider);
	}
}
