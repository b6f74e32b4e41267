/*
 * Backs the settings page: the constructor loads the stored Preferences and maps each value onto a
 * bindable choice or text field, and savePreferences maps the controls back and persists them, so
 * the two mappings must stay in step. The same object drives Twitter linking, plugin downloads,
 * the purchase flow and the update check, all through the one shared Preferences instance. Button
 * and tab visibility live in bool properties that raise property-change notifications, so the page
 * follows each step of those flows. When saving reports new plugins, the stored program data is
 * reparsed on a worker thread.
 */
using System;
using System.Collections.Generic;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.UI;

using System.Reflection;

using System.Net;
using System.Diagnostics;

using TunerFreeMCECore;

namespace TunerFreeMCE
	{
	public class PreferencesUI : ModelItem
		{
		/// <summary>
		/// Each control is exposed through a property the markup binds to; its value reaches _prefs
		/// only when savePreferences runs.
		/// </summary>
		private BooleanChoice _getBBCWMV;
		private BooleanChoice _getBBC;
		private BooleanChoice _getBBCAD;
		private BooleanChoice _getBBCSigned;
		private BooleanChoice _getBBCRadio;
		private BooleanChoice _getITV;
		private BooleanChoice _getC4;
		private BooleanChoice _getMSN;
		private BooleanChoice _getFive;
		private BooleanChoice _getHulu;
		private BooleanChoice _skipMessages;

		private Choice _frequency;
		private Choice _screenSaverInterval;
		private Choice _speedFactor;

		private EditableText _goUSCommand;
		private EditableText _goUKCommand;
		private EditableText _killVPNCommand;

		private Choice _defaultCountry;

		/// <summary>
		/// Shared with PluginsUI, Favorites and PluginManager, which are all built over it here;
		/// every save goes through this instance.
		/// </summary>
		public Preferences _prefs;

		/// <summary>
		/// The four Twitter button flags act as a small state machine: button 1 alone before
		/// linking, button 2 while a PIN is awaited, and buttons 3 and 4 once a token is stored.
		/// </summary>
		private bool _twitButton1Visbility = true;
		private bool _twitButton2Visbility = false;
		private bool _twitButton3Visbility = false;
		private bool _twitButton4Visbility = false;
		private string _twitDialog;
		private EditableText _twitterPin;

		/// <summary>
		/// Created by launchTwitterURL and read by getTwitterAuth, so the request token survives
		/// between the two button presses.
		/// </summary>
		private OAuthTwitter twitterOAuth;

		private Image _twitLogo;

		private BooleanChoice _favorites;

		private BooleanChoice _getDefaultHighRes;

		private EditableText _getTwitterUsername;
		private EditableText _getTwitterPassword;

		private bool _preferencesTabSelected = true;
		private bool _buyTabSelected = false;
		private bool _buyButtonVisible = true;
		private bool _pluginsTabSelected = false;
		private bool _completeButtonVisible = false;

		private PluginsUI _pluginsUI;

		/// <summary>
		/// Starts empty and is replaced wholesale by loadPlugins.
		/// </summary>
		private List<PluginItem> _pluginItems;
		
		private EditableText _emailAddress;

		/// <summary>
		/// Filled by checkLatestVersion from the update service's reply.
		/// </summary>
		public string latestVersionNumber;
		public string latestVersionLocation;

		private TunerFreeAddInPageSession _session;

		public PreferencesUI( Preferences prefs, TunerFreeAddInPageSession session )
			{
			
			_prefs = prefs;

			_getBBCWMV = new BooleanChoice(Owner, "Use WMV for BBC");
			_getBBC = new BooleanChoice(Owner, "Get BBC");
			_getBBCRadio = new BooleanChoice(Owner, "Get BBC Radio");
			_getBBCAD = new BooleanChoice(Owner, "Get BBC Audio Described");
			_getBBCSigned = new BooleanChoice(Owner, "Get BBC Signed");
			_getITV = new BooleanChoice(Owner, "Get ITV");
			_getC4 = new BooleanChoice(Owner, "Get Channel 4");
			_getFive = new BooleanChoice(Owner, "Get Five");
			_getMSN = new BooleanChoice(Owner, "Get MSN Video");
			_getHulu = new BooleanChoice(Owner, "Get Hulu");
			_skipMessages = new BooleanChoice(Owner, "Skip Messages");
			_favorites = new BooleanChoice(Owner, "Use Favourites");

			_frequency = new Choice(Owner, "Cache Frequency");
			_screenSaverInterval = new Choice(Owner, "Screensave Blocker");
			_defaultCountry = new Choice(Owner, "Default Country");
			_speedFactor = new Choice(Owner, "Click Speed");

			_goUKCommand = new EditableText(Owner, "UK VPN Command");
			_goUSCommand = new EditableText(Owner, "US VPN Command");
			_killVPNCommand = new EditableText(Owner, "Kill VPN Command");
			_twitterPin = new EditableText(Owner, "PIN");
			_getDefaultHighRes = new BooleanChoice(Owner, "Default High Res");

			// Loads the stored values before any of them is read into the controls below.
			_prefs.loadPreferences("");
			// Flags are stored as strings; only an exact 1 (or WMV for the BBC format) turns a box
			// on, so any other stored text shows as off.
			GetBBCWMVValue.Value = (_prefs.bbc_type == "WMV");
			GetBBCValue.Value = (_prefs.getBBC == "1");
			GetBBCRadioValue.Value = (_prefs.bbc_radio == "1");
			GetBBCADValue.Value = (_prefs.getBBCAudioDescribed == "1");
			GetBBCSignedValue.Value = (_prefs.getBBCSigned == "1");
			GetITVValue.Value = (_prefs.getITV == "1");
			GetC4Value.Value = (_prefs.getC4 == "1");
			GetFiveValue.Value = (_prefs.getFive == "1");
			GetHuluValue.Value = (_prefs.getHulu == "1");
			GetMSNValue.Value = (_prefs.getMSN == "1");
			GetFavoritesValue.Value = (_prefs.autoFavorites == "1");
			GetDefaultHighRes.Value = (_prefs.defaultHighRes == "1");
			SkipMessages.Value = (_prefs.skipMessages == "1");
			
			// The options are display text only; ChosenIndex is what ties a row to a stored value.
			ArrayListDataSet cacheList = new ArrayListDataSet();
			cacheList.Add("Off");
			cacheList.Add("1 hour");
			cacheList.Add("2 hours");
			cacheList.Add("4 hours");
			cacheList.Add("12 hours");
			cacheList.Add("24 hours");
			_frequency.Options = cacheList;

			// These values must match those written by savePreferences exactly; an interval that
			// matches none leaves the choice at its default index. Zero and the -1 written for Off
			// both show as Off, and 7200000 ms (2 hours) selects index 2.
			if (_prefs.cacheInterval <= 0) _frequency.ChosenIndex = 0;
			else if (_prefs.cacheInterval == 1 * 60 * 60 * 1000 + 1) _frequency.ChosenIndex = 1;
			else if (_prefs.cacheInterval == 2 * 60 * 60 * 1000) _frequency.ChosenIndex = 2;
			else if (_prefs.cacheInterval == 4 * 60 * 60 * 1000) _frequency.ChosenIndex = 3;
			else if (_prefs.cacheInterval == 12 * 60 * 60 * 1000) _frequency.ChosenIndex = 4;
			else if (_prefs.cacheInterval == 24 * 60 * 60 * 1000) _frequency.ChosenIndex = 5;

			ArrayListDataSet sceensaverList = new ArrayListDataSet();
			sceensaverList.Add("Off");
			sceensaverList.Add("15 mins");
			sceensaverList.Add("30 mins");
			sceensaverList.Add("1 hour");
			_screenSaverInterval.Options = sceensaverList;

			// Intervals are in milliseconds: 15 * 60 * 1000 = 900000 for 15 mins.
			if (_prefs.screensaverInterval == 0) _screenSaverInterval.ChosenIndex = 0;
			else if (_prefs.screensaverInterval == 15 * 60 * 1000) _screenSaverInterval.ChosenIndex = 1;
			else if (_prefs.screensaverInterval == 30 * 60 * 1000) _screenSaverInterval.ChosenIndex = 2;
			else if (_prefs.screensaverInterval == 60 * 60 * 1000) _screenSaverInterval.ChosenIndex = 3;

			ArrayListDataSet speedList = new ArrayListDataSet();
			speedList.Add("Fast");
			speedList.Add("Normal");
			speedList.Add("Slow");
			speedList.Add("Slower");
			speedList.Add("Slowest");
			_speedFactor.Options = speedList;

			// Exact double comparisons match because savePreferences writes back these same
			// literals; these are separate ifs, but at most one of them can match.
			if (_prefs.speedFactor == 0.8) _speedFactor.ChosenIndex = 0;
			if (_prefs.speedFactor == 1.0) _speedFactor.ChosenIndex = 1;
			if (_prefs.speedFactor == 1.5) _speedFactor.ChosenIndex = 2;
			if (_prefs.speedFactor == 2.0) _speedFactor.ChosenIndex = 3;
			if (_prefs.speedFactor == 3.0) _speedFactor.ChosenIndex = 4;

			_goUKCommand.Value = _prefs.switchUKCommand;
			_goUSCommand.Value = _prefs.switchUSCommand;
			_killVPNCommand.Value = _prefs.killVPNCommand;

			ArrayListDataSet countryList = new ArrayListDataSet();
			countryList.Add("UK");
			countryList.Add("US");
			countryList.Add("Other");
			_defaultCountry.Options = countryList;

			// Anything other than UK or US, including the XX that savePreferences writes for
			// Other, selects Other.
			if (_prefs.defaultCountry == "UK") _defaultCountry.ChosenIndex = 0;
			else if (_prefs.defaultCountry == "US") _defaultCountry.ChosenIndex = 1;
			else _defaultCountry.ChosenIndex = 2;

			_twitLogo = new Image("resx://TunerFreeMCE/TunerFreeMCE.Resources/twitter_logo");
			// A stored token means the account is already linked, so the page opens in the linked
			// state with buttons 3 and 4 shown.
			if (_prefs.twitterToken.Length > 0)
				{
				TwitButton1Visibility = false;
				TwitButton2Visibility = false;
				TwitButton3Visibility = true;
				TwitButton4Visibility = true;
				}

			// PluginsUI gets the same Preferences, so its plugin choices are saved against the
			// same settings.
			_pluginsUI = new PluginsUI(Owner,_prefs);

			_pluginItems = new List<PluginItem>();
			
			// _session stays null when none is given; purchasedCompleteCallback needs it to go
			// back a page.
			if (session != null)
				_session = session;


			_emailAddress = new EditableText(Owner, "email address");
			_emailAddress.Value = _prefs.registrationEmail;
			}

		/// <summary>
		/// Writes every control back into _prefs, persists them, then asks PluginsUI to save its
		/// plugin choices. The Twitter, update and purchase flows also call this after they change
		/// _prefs, so their changes are saved together with whatever the controls hold at that
		/// moment.
		/// </summary>
		public void savePreferences()
			{
			if (GetBBCWMVValue.Value)
				_prefs.bbc_type = "WMV";
			else
				_prefs.bbc_type = "FLASH";

			if (GetBBCValue.Value)
				_prefs.getBBC = "1";
			else
				_prefs.getBBC = "0";

			if (GetBBCRadioValue.Value)
				_prefs.bbc_radio = "1";
			else
				_prefs.bbc_radio = "0";

			if (GetBBCADValue.Value)
				_prefs.getBBCAudioDescribed = "1";
			else
				_prefs.getBBCAudioDescribed = "0";

			if (GetBBCSignedValue.Value)
				_prefs.getBBCSigned = "1";
			else
				_prefs.getBBCSigned = "0";

			if (GetITVValue.Value)
				_prefs.getITV = "1";
			else
				_prefs.getITV = "0";

			if (GetC4Value.Value)
				_prefs.getC4 = "1";
			else
				_prefs.getC4 = "0";

			if (GetFiveValue.Value)
				_prefs.getFive = "1";
			else
				_prefs.getFive = "0";

			if (GetHuluValue.Value)
				_prefs.getHulu = "1";
			else
				_prefs.getHulu = "0";

			if (GetMSNValue.Value)
				_prefs.getMSN = "1";
			else
				_prefs.getMSN = "0";

			if (GetFavoritesValue.Value)
				_prefs.autoFavorites = "1";
			else
				_prefs.autoFavorites = "0";

			if (GetDefaultHighRes.Value)
				_prefs.defaultHighRes = "1";
			else
				_prefs.defaultHighRes = "0";

			if (SkipMessages.Value)
				_prefs.skipMessages = "1";
			else
				_prefs.skipMessages = "0";
			

			// These indices mirror the options list built in the constructor, so a change to one
			// list needs the same change here.
			int cachechoice = GetFrequency.ChosenIndex;
			switch (cachechoice)
				{
				case 0:
					// Off is stored as -1: 0 is the unset value that marks the first run.
					_prefs.cacheInterval = -1;
					break;
				case 1:
					_prefs.cacheInterval = 1 * 60 * 60 * 1000 + 1;
					break;
				case 2:
					_prefs.cacheInterval = 2 * 60 * 60 * 1000;
					break;
				case 3:
					_prefs.cacheInterval = 4 * 60 * 60 * 1000;
					break;
				case 4:
					_prefs.cacheInterval = 12 * 60 * 60 * 1000;
					break;
				case 5:
					_prefs.cacheInterval = 24 * 60 * 60 * 1000;
					break;
				}

			int speedchoice = SpeedFactor.ChosenIndex;
			switch (speedchoice)
				{
				case 0:
					_prefs.speedFactor = 0.8;
					break;
				case 1:
					_prefs.speedFactor = 1.0;
					break;
				case 2:
					_prefs.speedFactor = 1.5;
					break;
				case 3:
					_prefs.speedFactor = 2.0;
					break;
				case 4:
					_prefs.speedFactor = 3.0;
					break;
				}

			int intervalchoice = ScreenSaverInterval.ChosenIndex;
			switch (intervalchoice)
				{
				case 0:
					_prefs.screensaverInterval = 0;
					break;
				case 1:
					_prefs.screensaverInterval = 15 * 60 * 1000;
					break;
				case 2:
					_prefs.screensaverInterval = 30 * 60 * 1000;
					break;
				case 3:
					_prefs.screensaverInterval = 60 * 60 * 1000;
					break;
				}

			_prefs.switchUKCommand = UKCommand.Value;
			_prefs.switchUSCommand = USCommand.Value;
			_prefs.killVPNCommand = KillVPNCommand.Value;

			// Other is written as XX, which the constructor maps back to index 2.
			switch (DefaultCountry.ChosenIndex)
				{
				case 0:
					_prefs.defaultCountry = "UK";
					break;
				case 1:
					_prefs.defaultCountry = "US";
					break;
				case 2:
					_prefs.defaultCountry = "XX";
					break;
				}

			_prefs.savePreferences();

			//check to see if there are any new plugins to be downloaded
			if (_pluginsUI.savePlugins())
				{
				//if there were some new ones, then we need to firstly parse them
				Application.DeferredInvokeOnWorkerThread(new DeferredHandler(reparsePlugins), new DeferredHandler(pluginsParsed), null);
				}
			}

		/// <summary>
		/// Runs on a worker thread. It loads the saved program list, passes it through
		/// PluginManager.parsePluginContent and writes the result back to file. The using block
		/// disposes the manager, and the list is disposed explicitly after it is written.
		/// </summary>
		public void reparsePlugins(Object o1)
			{
			using (PluginManager plugMan = new PluginManager(_prefs))
				{
				TVProgramList tvPrograms = new TVProgramList();
				tvPrograms.init("");
				tvPrograms.LoadFromFile(_prefs);
				
				tvPrograms = plugMan.parsePluginContent(tvPrograms,false);
				tvPrograms.WriteToFile();
				tvPrograms.Dispose();
				}
			}

		/// <summary>
		/// Completion handler paired with reparsePlugins in DeferredInvokeOnWorkerThread; it takes
		/// no action.
		/// </summary>
		public void pluginsParsed(Object o1)
			{
			}


		/// <summary>
		/// Step one of linking: gets an authorization link, opens it in the browser, and moves the
		/// buttons to the state where button 2 and the PIN field are used.
		/// </summary>
		public void launchTwitterURL()
			{
			twitterOAuth = new OAuthTwitter();
			String requestURL = twitterOAuth.AuthorizationLinkGet();
			try { Process.Start(requestURL); } catch (System.ComponentModel.Win32Exception) { Process.Start("xdg-open", requestURL); } // Mono opens no URL itself
			String twitDialog = "A browser window has been opened. Switch to that to authorize access to twitter, then return here to complete the process.";
			AddInHost.Current.MediaCenterEnvironment.Dialog(twitDialog, "Authorize Twitter", DialogButtons.Ok, 15, true);
			TwitButton1Visibility = false;
			TwitButton2Visibility = true;
			}

		/// <summary>
		/// Step two: launchTwitterURL must have run first on this instance, because it creates
		/// twitterOAuth and its request token. The PIN the user typed is exchanged for an access
		/// token and secret, which are saved before the buttons switch to the linked state.
		/// </summary>
		public void getTwitterAuth()
			{
			twitterOAuth.AccessTokenGet(twitterOAuth.authToken, TwitterPin.Value);
			_prefs.twitterToken = twitterOAuth.Token;
			_prefs.twitterTokenSecret = twitterOAuth.TokenSecret;
			savePreferences();
			TwitButton2Visibility = false;
			TwitButton3Visibility = true;
			TwitButton4Visibility = true;
			}

		/// <summary>
		/// Clears both stored credentials, saves, and returns the buttons to their first state.
		/// </summary>
		public void deactivateTwitter()
			{
			_prefs.twitterToken = "";
			_prefs.twitterTokenSecret = "";
			savePreferences();
			TwitButton1Visibility = true;
			TwitButton2Visibility = false;
			TwitButton3Visibility = false;
			TwitButton4Visibility = false;
			}


		public void clearHistory()
			{
			// Builds a Favorites over the shared preferences and leaves the clearing to it.
			Favorites favs = new Favorites(_prefs);
			favs.clearHistory();
			}

		public BooleanChoice GetBBCWMVValue
			{
			get
				{
				return _getBBCWMV;
				}
			set
				{
				_getBBCWMV = value;
				}
			}
		public BooleanChoice GetBBCValue
			{
			get
				{
				return _getBBC;
				}
			set
				{
				_getBBC = value;
				}
			}
		public BooleanChoice GetBBCRadioValue
			{
			get
				{
				return _getBBCRadio;
				}
			set
				{
				_getBBCRadio = value;
				}
			}
		public BooleanChoice GetBBCADValue
			{
			get
				{
				return _getBBCAD;
				}
			set
				{
				_getBBCAD = value;
				}
			}
		public BooleanChoice GetBBCSignedValue
			{
			get
				{
				string ss = _getBBCSigned.Value.ToString();
				return _getBBCSigned;
				}
			set
				{
				_getBBCSigned = value;
				}
			}
		public BooleanChoice GetITVValue
			{
			get
				{
				return _getITV;
				}
			set
				{
				_getITV = value;
				}
			}
		public BooleanChoice GetC4Value
			{
			get
				{
				return _getC4;
				}
			set
				{
				_getC4 = value;
				}
			}
		public BooleanChoice GetMSNValue
			{
			get
				{
				return _getMSN;
				}
			set
				{
				_getMSN = value;
				}
			}
		public BooleanChoice GetFiveValue
			{
			get
				{
				return _getFive;
				}
			set
				{
				_getFive = value;
				}
			}

		public BooleanChoice GetHuluValue
			{
			get
				{
				return _getHulu;
				}
			set
				{
				_getHulu = value;
				}
			}

		public BooleanChoice GetFavoritesValue
			{
			get
				{
				return _favorites;
				}
			set
				{
				_favorites = value;
				}
			}

		public Choice GetFrequency
			{
			get
				{
				return _frequency;
				}
			set
				{
				_frequency = value;
				}
			}

		public Choice SpeedFactor
			{
			get
				{
				return _speedFactor;
				}
			set
				{
				_speedFactor = value;
				}
			}

		public Choice ScreenSaverInterval
			{
			get
				{
				return _screenSaverInterval;
				}
			set
				{
				_screenSaverInterval = value;
				}
			}

		public EditableText UKCommand
			{
			get
				{
				return _goUKCommand;
				}
			set
				{
				_goUKCommand = value;
				}
			}
		public EditableText USCommand
			{
			get
				{
				return _goUSCommand;
				}
			set
				{
				_goUSCommand = value;
				}
			}
		public EditableText KillVPNCommand
			{
			get
				{
				return _killVPNCommand;
				}
			set
				{
				_killVPNCommand = value;
				}
			}
		public Choice DefaultCountry
			{
			get
				{
				return _defaultCountry;
				}
			set
				{
				_defaultCountry = value;
				}
			}


		public BooleanChoice GetDefaultHighRes
			{
			get
				{
				return _getDefaultHighRes;
				}
			set
				{
				_getDefaultHighRes = value;
				}
			}


		public BooleanChoice SkipMessages
			{
			get
				{
				return _skipMessages;
				}
			set
				{
				_skipMessages = value;
				}
			}

		/// <summary>
		/// Each visibility and tab setter raises a change notification under the property's own
		/// name, which the bound UI uses to update.
		/// </summary>
		public bool TwitButton1Visibility
			{
			get
				{
				return _twitButton1Visbility;
				}

			set
				{
				_twitButton1Visbility = value;
				FirePropertyChanged("TwitButton1Visibility");
				}
			}
		public bool TwitButton2Visibility
			{
			get
				{
				return _twitButton2Visbility;
				}

			set
				{
				_twitButton2Visbility = value;
				FirePropertyChanged("TwitButton2Visibility");
				}
			}
		public bool TwitButton3Visibility
			{
			get
				{
				return _twitButton3Visbility;
				}

			set
				{
				_twitButton3Visbility = value;
				FirePropertyChanged("TwitButton3Visibility");
				}
			}
		public bool TwitButton4Visibility
			{
			get
				{
				return _twitButton4Visbility;
				}

			set
				{
				_twitButton4Visbility = value;
				FirePropertyChanged("TwitButton4Visibility");
				}
			}

		public EditableText TwitterPin
			{
			get
				{
				return _twitterPin;
				}
			set
				{
				_twitterPin = value;
				}
			}

		public Image TwitterLogo
			{
			get { return _twitLogo; }
			}

		public String Version
			{
			get
				{
				return _prefs.ProgramName + " " + getCurrentVersionNumber();
				}
			}
		public String TwitterInstructions
			{
			get
				{
				return "Link " + _prefs.ProgramName + " to your twitter account now to see what programs other people are watching. Just click on the button below to launch a browser window to authenticate your twitter account, then return here to link it to " + _prefs.ProgramName + ".\nIf you don't have a twitter account, why not sign up for one now to take advantage of this great feature. It's completley free!";
				}
			}


		public bool PreferencesTabSelected
			{
			get
				{
				return _preferencesTabSelected;
				}
			set
				{
				_preferencesTabSelected = value;
				FirePropertyChanged("PreferencesTabSelected");
				}
			}
		/// <summary>
		/// The three tab setters keep exactly one tab flag true.
		/// </summary>
		public void setPreferencesTab()
			{
			PreferencesTabSelected = true;
			PluginsTabSelected = false;
			BuyTabSelected = false;
			}
		public bool BuyTabSelected
			{
			get
				{
				return _buyTabSelected;
				}
			set
				{
				_buyTabSelected = value;
				FirePropertyChanged("BuyTabSelected");
				}
			}
		public void setBuyTab()
			{
			PreferencesTabSelected = false;
			PluginsTabSelected = false;
			BuyTabSelected = true;
			}

		public bool PluginsTabSelected
			{
			get
				{
				return _pluginsTabSelected;
				}
			set
				{
				_pluginsTabSelected = value;
				FirePropertyChanged("PluginsTabSelected");
				}
			}
		/// <summary>
		/// loadPlugins runs before the switch, so the plugin list is downloaded and assigned before
		/// the tab shows; its return value is not used here.
		/// </summary>
		public void setPluginsTab()
			{
			loadPlugins();
			PreferencesTabSelected = false;
			PluginsTabSelected = true;
			BuyTabSelected = false;
			}

		/// <summary>
		/// Downloads the latest plugin details, then assigns PluginsUI's list through the setter so
		/// a change notification fires; returns the download result.
		/// </summary>
		public bool loadPlugins()
			{
			bool val = _pluginsUI.downloadLatestPluginDetails();
			PluginItems = _pluginsUI.PluginItems;
			return val;
			}

		public List<PluginItem> PluginItems
		{
			get
			{
				return _pluginItems;
			}
			set
			{
				_pluginItems = value;
				FirePropertyChanged("PluginItems");
			}
		}

		/// <summary>
		/// Both version methods read the assembly that holds MyAddIn and leave out the revision
		/// part.
		/// </summary>
		public String getCurrentVersion()
			{
			Assembly thisExe;
			thisExe = typeof (MyAddIn).Assembly;
			AssemblyName assemblyName = thisExe.GetName();
			string outputString = String.Format(
				 "{0} {1}.{2:0}.{3:0}",
				 assemblyName.Name,
				 assemblyName.Version.Major.ToString(),
				 assemblyName.Version.Minor.ToString(),
				 assemblyName.Version.Build.ToString());
			return outputString;
			}

		public String getCurrentVersionNumber()
			{
			Assembly thisExe;
			thisExe = typeof (MyAddIn).Assembly;
			AssemblyName assemblyName = thisExe.GetName();
			string outputString = String.Format(
				 "{0}.{1:0}.{2:0}",
				 assemblyName.Version.Major.ToString(),
				 assemblyName.Version.Minor.ToString(),
				 assemblyName.Version.Build.ToString());
			return outputString;
			}

		/// <summary>
		/// Packs major.minor.build into one int as major*10000 + minor*100 + build, so 2.3.14
		/// becomes 20314. Missing parts count as zero, and each part that is present must parse as
		/// an integer.
		/// </summary>
		public int versionStringToNumber(String version)
			{
			char[] splitter = { '.' };
			string[] versionElements;
			int versionNumber = 0;

			versionElements = version.Split(splitter);

			if (versionElements.Length > 0)
				versionNumber = int.Parse(versionElements[0]) * 10000;
			if (versionElements.Length > 1)
				versionNumber += int.Parse(versionElements[1]) * 100;
			if (versionElements.Length > 2)
				versionNumber += int.Parse(versionElements[2]);

			return versionNumber;
			}

		/// <summary>
		/// Sends the OS version, local GUID and override code to the update service and expects a
		/// reply of version|location, with an optional third field. That field becomes the
		/// registration key only when none is stored, which confirmPurchase relies on by clearing
		/// the key first. Returns true when the running version is lower, for example 20314 against
		/// 20400.
		/// </summary>
		public bool checkLatestVersion()
			{
			OperatingSystem os = Environment.OSVersion;

			String url = "http://www.vendor.example/downloads/current_tunerfree_version.php?os1=" + os.Version.Major + "&os2=" + os.Version.Minor + "&product_guid=" + _prefs.localGUID + "&or=" + _prefs.OverrideCode;

			String latest = _prefs.getWebPage(url);
			char[] splitter = { '|' };
			string[] latestElements;

			latestElements = latest.Trim().Split(splitter);
			latestVersionNumber = latestElements[0];
			latestVersionLocation = latestElements[1];
			if (latestElements.Length > 2)
				{
				if (_prefs.registrationKey.Equals(""))
					{
					_prefs.registrationKey = latestElements[2];
					savePreferences();
					}
				}

	
			if (versionStringToNumber(getCurrentVersionNumber()).CompareTo(versionStringToNumber(latestVersionNumber)) < 0)
				return true;
			else
				return false;
			}

		public EditableText EmailAddress
			{
			get { return _emailAddress; }
			}

		public String ThanksText
		{
		get
			{
			return Prompts.ThanksText.Replace("#PROGRAM_NAME", _prefs.ProgramName);
			}
		}

		public String PluginsDescription
			{
			get
				{
				return Prompts.PluginsDescription.Replace("#PROGRAM_NAME", _prefs.ProgramName);
				}
			}

		/// <summary>
		/// The price is fetched first and falls back to 9.99 on an empty reply. The PayPal checkout
		/// URL carries the local GUID plus |TF in its custom field and the price in GBP. The
		/// buttons then switch from Buy to Complete so that confirmPurchase can follow.
		/// </summary>
		public void buyLicense()
			{
			String cost = "9.99";

			using (WebClient webClient = new WebClient())
				{
				cost = webClient.DownloadString("http://www.vendor.example/lovefilm/tunerfreeprice.php");
				if (cost.Equals(""))
					cost = "9.99";
				}

			String paypalurl = "https://www.paypal.com/cgi-bin/webscr?business=sales@vendor.example";
			paypalurl += "&cmd=_xclick&item_name=TunerFreeMCE&quantity=1&custom=" + _prefs.localGUID + "|TF&currency_code=GBP&amount=" + cost + "&tax=0&for_auction=false&no_note=1&no_shipping=1";
			
			try { Process.Start(paypalurl); } catch (System.ComponentModel.Win32Exception) { Process.Start("xdg-open", paypalurl); } // Mono opens no URL itself
			
			String paypalDialog = "A browser window has been opened. Switch to that to purchase " + _prefs.ProgramName + ", then return here to complete the process.";
			AddInHost.Current.MediaCenterEnvironment.Dialog(paypalDialog, "Purchase " + _prefs.ProgramName, DialogButtons.Ok, 15, true);
			BuyButtonVisiblity = false;
			CompleteButtonVisiblity = true;
			}

		/// <summary>
		/// Saves the lowercased e-mail, clears the key and reruns the update check so that a key
		/// returned by the server gets stored, then asks isLicensed(true) to validate it. On
		/// success IsLicensed is announced again and closing the dialog goes back a page; on
		/// failure the Buy button is shown again.
		/// </summary>
		public void confirmPurchase()
			{
			_prefs.registrationEmail = _emailAddress.Value.ToLower();
			_prefs.registrationKey = "";
			savePreferences();
			checkLatestVersion();

			if (_prefs.isLicensed(true))
				{
				ArrayListDataSet paypalResult = new ArrayListDataSet();
				paypalResult.Add("OK");
				AddInHost.Current.MediaCenterEnvironment.Dialog("Thank you. Your license has been validated.", "confirmed", paypalResult, 0, false, null, new DialogClosedCallback(purchasedCompleteCallback));

				FirePropertyChanged("IsLicensed");
				}
			else
				{
				BuyButtonVisiblity = true;
				AddInHost.Current.MediaCenterEnvironment.Dialog("Your license could not be confirmed. Please check your e-mail address matches your paypal e-mail address, or try again in a minute. If this problem continues, contact help@vendor.example", "error", DialogButtons.Ok, 0, false);
				}
			}

		/// <summary>
		/// Ignores which button closed the dialog and needs the session passed to the constructor.
		/// </summary>
		public void purchasedCompleteCallback(DialogResult result)
			{
			_session.BackPage();
			}

		public bool BuyButtonVisiblity
			{
			get
				{
				return _buyButtonVisible;
				}
			set
				{
				_buyButtonVisible = value;
				FirePropertyChanged("BuyButtonVisiblity");
				}
			}

		public bool CompleteButtonVisiblity
			{
			get
				{
				return _completeButtonVisible;
				}
			set
				{
				_completeButtonVisible = value;
				FirePropertyChanged("CompleteButtonVisiblity");
				}
			}

		/// <summary>
		/// Computed on each read rather than cached, so confirmPurchase only has to raise the
		/// change notification.
		/// </summary>
		public bool IsLicensed
			{
			get
				{
				return _prefs.isLicensed();
				}
			}
		}
	}
