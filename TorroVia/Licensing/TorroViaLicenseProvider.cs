/*
 * Finds and checks signed license packets so that System.ComponentModel licensing can accept or
 * refuse a component. GetLicense stores the requesting type's name in _component. It then gets a
 * packet through GetTheKey, which uses a key saved in the LicenseContext at runtime and otherwise
 * the best match among the registry values named in _productnames. The packet is then checked
 * through IsLicenseValid and HandleLicense. Registry results are cached per component name in a
 * static table that every instance shares. Problems are shown in message boxes, which the
 * constructor turns off in some hosts.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TorroVia.Licensing
{
	public class TorroViaLicenseProvider: LicenseProvider
	{
		/// <summary>
		/// Static, so a packet found for one component name is reused by every provider instance in
		/// the process; it is keyed by the _component string.
		/// </summary>
		private static Hashtable _reglics = new Hashtable();
		protected ArrayList _productnames = new ArrayList();
		/// <summary>
		/// Set by GetLicense before any lookup, because GetHighestLicenseFromRegistry,
		/// IsLicenseValid and the cache all read it instead of taking the type as a parameter.
		/// </summary>
		private string _component = "";
		private string _publickey = System.Text.Encoding.Default.GetString(Convert.FromBase64String("PublicKeyPlaceholder"));
	
		private bool _showmsgs = true;
		/// <summary>
		/// Messages stay on unless there is no entry assembly and no loaded assembly name contains
		/// "visualstudio", so a host without a user to click a box gets no dialogs.
		/// </summary>
		public TorroViaLicenseProvider()
		{
			if (!InVisualStudio() && InAsp())
			{
				_showmsgs = false;
			}
		}
        
		private void ShowMessage(string message)
		{
			if (_showmsgs) 
			{
				MessageBox.Show(message);
			}
		}

		private TorroViaLicensePacket GetHighestLicenseFromRegistry()
		{
			// If the license exists in the current license set, return it.
			// Otherwise, go get it.
			
			TorroViaLicensePacket high = null;
			
			// Only a non-null result is ever cached, so a failed lookup scans the registry again
			// on the next call.
			if (!_reglics.Contains(_component))
			{
				RegistryKey reg = Registry.LocalMachine.OpenSubKey("Software\\TorroVia\\Licenses\\");

				if (reg != null)
				{
					Object o;

					// Search the registry for all values that match the product names we were supplied.
					foreach (String p in _productnames)
					{					
						o = reg.GetValue(p);

						if (o != null)
						{
							// Only string values are parsed; values of other registry kinds are
							// skipped.
							if (o.GetType().ToString().Equals("System.String"))
							{						
								TorroViaLicensePacket nlp = new TorroViaLicensePacket((String)o, this._publickey);

								// Make sure the license we are looking at is valid, and supports the current
								// component requesting the license.
								if ( nlp.Valid && nlp.Licenses[0].SupportsComponent( _component ) )
								{
                                    // A Full license replaces any non-Full pick, but the first
                                    // Full one found is kept over later ones. Other types are
                                    // considered only while nothing has been picked, so the first
                                    // usable one in _productnames order wins.
                                    if ( nlp.Licenses[0].Header.Type == TorroViaLicenseType.Full )
                                    {
                                        if (high == null || high.Licenses[0].Header.Type != TorroViaLicenseType.Full)
                                        {
                                            high = nlp;
                                        }
                                    }
                                    else if (high == null)
                                    {
                                        if (nlp.Licenses[0].Header.Type == TorroViaLicenseType.Trial)
                                        {
                                            // This is a trial license, so we're going to check to see
                                            // if it has expired (based on the current date).

                                            if (nlp.Y != null && nlp.Y.Length > 0)
                                            {
                                                if (GetDaysLeftInTrial(nlp) > 0)
                                                {
                                                    high = nlp;
                                                }
                                            }
                                            else
                                            {
                                                high = nlp;
                                            }
                                        }
                                        else
                                        {
                                            // Check the expiration date and see if it is still current,
                                            // if so, then this is the highest one we have found so far.

                                            DateTime expire = nlp.Licenses[0].Body.ExpirationDate;
                                            DateTime today = DateTime.Now;
                                            today = today.ToUniversalTime();
                                            // Compared with today's UTC date, so the license still
                                            // counts on its expiration day itself.
                                            if (expire >= today.Date)
                                            {
                                                high = nlp;
                                            }
                                        }
                                    }
								}
							}
						}
					}
				}
				else
				{
					ShowMessage("Unable to open registry or there is no license for this product installed.");
				}

				if (high != null)
				{
					_reglics.Add( _component, high );
				}
			}
			else
			{
				// A cached packet is not re-dated here; GetLicense still runs it through
				// IsLicenseValid, which checks its type and dates again.
				high = (TorroViaLicensePacket)_reglics[_component];
			}

			return high;
		}

		private TorroViaLicensePacket GetTheKey(System.ComponentModel.LicenseContext context, Type type)
		{
			// Look for a save license key, if found, then return.
			// Otherwise, get the highest one we have in the registry.

			if (context.UsageMode == LicenseUsageMode.Runtime)
			{
				String l = context.GetSavedLicenseKey(type, null);

				if (l != null && l.Length > 0)
				{
					// At runtime a key saved into the context at design time is used directly and
					// bypasses both the registry and the cache.
					return new TorroViaLicensePacket(l, this._publickey, false );
				}
			}

			return GetHighestLicenseFromRegistry();
		}

		private bool InVisualStudio()
		{
			// This method will return true if you are running inside
			// a tool through Visual Studio.

			System.Reflection.Assembly[] className = System.AppDomain.CurrentDomain.GetAssemblies();

			foreach(System.Reflection.Assembly a in className)
			{
				if (a.FullName.ToLower().IndexOf("visualstudio") > -1)
				{
					return true;
				}
			}

			return false;
		}

		private bool InAsp()
		{
			// This method is used to correctly determine if we are running under ASP.NET or not.
			// We do this by checking to see if we have an entry assembly.
			
			if (System.Reflection.Assembly.GetEntryAssembly() == null)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Counts the days left from the trial start stored in Y: both dates are cut to UTC
		/// midnight and TimeToLive days are added to the start. For example, with a start 10 days
		/// before today and a TimeToLive of 30, the end is 20 days ahead and the method returns 20.
		/// </summary>
		private int GetDaysLeftInTrial(TorroViaLicensePacket license)
		{
			// Format of stored date is RFC 1123 Form
			int daysleft = 0;
			DateTime now;
			DateTime end;
			
			now = DateTime.Now;
			now = now.ToUniversalTime();
			now = now.Date;

			end = DateTime.Parse(license.Y);
			end = end.ToUniversalTime();
			end = end.Date;

			// A start date later than today skips the calculation, and the method returns 0.
			if (end <= now)
			{
				end = end.AddDays((float)license.Licenses[0].Body.TimeToLive);

				if (end > now)
				{
					TimeSpan span = end - now;
					daysleft = span.Days;
				}
			}
			return daysleft;
		}
		
		private bool HandleLicense(TorroViaLicensePacket license)
		{
			bool valid_license = false;

			switch (license.Licenses[0].Header.Type)
			{
				case TorroViaLicenseType.Full:
				{
					valid_license = true;
					break;
				}
				case TorroViaLicenseType.Trial:
				{
					// A non-empty Y means the trial has already started and is judged by its
					// remaining days; otherwise this is the first use.
					if (license.Y != null && license.Y.Length > 0)
					{
						int dleft = GetDaysLeftInTrial(license);

						if (dleft > 0)
						{
							valid_license = true;
						}
						else
						{
							ShowMessage("The trial license has expired. Please contact sales@vendor.example for information on purchasing this product or if you need to extend the trial period.");
						}
					}
					else
					{
						DateTime now;

						now = DateTime.Now;
						now = now.ToUniversalTime();
						now = now.Date;

						// The first use stamps today's UTC date in RFC 1123 form ("R"), which
						// GetDaysLeftInTrial later parses with DateTime.Parse.
						license.Y = now.ToString("R");
					
						RegistryKey reg = Registry.LocalMachine.OpenSubKey("Software\\TorroVia\\Licenses\\", true);

						if (reg != null)
						{
							// Writes the packet's LicenseKey back under its product name. This
							// needs write access to HKEY_LOCAL_MACHINE; if the key cannot be
							// opened, the trial is refused.
							reg.SetValue(license.Licenses[0].Header.ProductName, license.LicenseKey);
							reg.Close();
						
							ShowMessage("Thank you for choosing TorroVia. You have " + license.Licenses[0].Body.TimeToLive.ToString() + " days left in the trial period. Please contact sales@vendor.example for information on purchasing this product.");
							valid_license = true;
						}
						else
						{
							ShowMessage("Unable to open the registry.");
						}
					}
					break;
				}
				case TorroViaLicenseType.Beta:
				{
					DateTime expire = license.Licenses[0].Body.ExpirationDate;
					DateTime now = DateTime.Now;
					now = now.ToUniversalTime();

					// Like the registry scan, a beta license is valid through its expiration day,
					// measured against the UTC date.
					if (expire >= now.Date)
					{
						valid_license = true;
					}
					else
					{
						ShowMessage("The beta license has expired. Please contact sales@vendor.example for more information on this product.");
					}
					break;
				}
			}

			return valid_license;
		}

		private bool IsLicenseValid(TorroViaLicensePacket license)
		{
			bool valid_license = false;
			
			if (license.Valid)
			{
				if (license.Licenses[0].SupportsComponent(this._component))
				{
                    valid_license = HandleLicense(license);
				}
				else
				{
					ShowMessage("The license is not a valid license for component " + _component + ".");
				}
			}
			else
			{
				ShowMessage("The license does not contain a valid signature.");
			}

			return valid_license;
		}

		public override System.ComponentModel.License GetLicense(System.ComponentModel.LicenseContext context, Type type, object instance, bool allowExceptions)
		{
			TorroViaLicensePacket high = null;

			// Must be set before GetTheKey, because the registry search and the checks that follow
			// read the component name from this field.
			this._component = type.ToString();

			high = GetTheKey( context, type);
			
			if (high != null) 
			{
				if (!IsLicenseValid(high))
				{
					high = null;
				} 
				else if (context.UsageMode == LicenseUsageMode.Designtime) 
				{
					// At design time the key is stored in the context, so the runtime branch of
					// GetTheKey finds it without the registry.
					context.SetSavedLicenseKey(type, high.LicenseKey);
				}
			}
			else
			{
				ShowMessage("Could not find a valid license for component " + _component + ".");
			}

			// A null result makes LicenseManager treat the component as unlicensed.
			return high;
		}
	}
}
