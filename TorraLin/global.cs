/*
 * Holds the app's shared settings and helpers: a server base address with the REST addresses built
 * from it, theme colors, platform-specific font names, a debug flag and the logged-in user.
 * SetGlobalDebugMode and SetGlobalServerURL load the debug flag and the base address from the
 * local database. The three fixed addresses are built once when the class is first used, so they
 * change only when SetGlobalServerURL rebuilds them; the Get...URL methods read serverURL on each
 * call. The other helpers find custom form controls by their Name property through reflection,
 * walking nested StackLayouts, then show or hide and reset them, following chains of conditional
 * fields.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Xamarin.Forms;
using TorraLin.Model;
using TorraLin.JsonClasses;
using System.Linq;
using System.Reflection;
using TorraLin.Data;
using TorraLin.CustomControls;

namespace TorraLin
{
    public static class global
    {
        #region GENERAL
        public static string serverURL = "https://forms.example/";
        public static string serviceEndpoint = "/torralin"; //PRODUCTION URL
        
        #endregion GENERAL

        #region REST URL'S

        /// <summary>
        /// Static initializers run once with the default serverURL, so assigning serverURL alone
        /// leaves these three unchanged; SetGlobalServerURL rebuilds them.
        /// </summary>
        public static string submitNodeURL = serverURL + "entity/node?_format=json";
        public static string submitImageURL = serverURL + "entity/file?_format=hal_json";
        public static string isServerOnlineURL = serverURL + "rest/session/token?_format=json";

        #endregion REST URL'S

        #region COLORS
        //GARVETEC BLUE: : #3726B4
        public static Color colorBlueGarvetec = Color.FromRgb(55, 38, 180);

        //WHITE WATERMARK: #F2F6F9
        public static Color colorWhiteWatermark = Color.FromRgb(242, 246, 249);

        //ORANGE TERTIARY: #EC4800
        public static Color colorOrangeTertiary = Color.FromRgb(236, 72, 0);

        //BLACK TEXT: #233143
        public static Color colorBlackText = Color.FromRgb(35, 49, 67);

        //BLUE TEXT: #1400A6
        public static Color colorBlueText = Color.FromRgb(20, 0, 166);

        //LIGHT GRAY: #A7A9AD
        public static Color colorLightGray = Color.FromRgb(167, 169, 173);

        //DARK GRAY: #575756
        public static Color colorDarkGray = Color.FromRgb(87, 87, 86);

        //PURPLE TEXT: #857CD3
        public static Color colorPurpleText = Color.FromRgb(133, 124, 211);

        //PURPLE PLACEHOLDER: #9993D6
        public static Color colorPurplePlaceholder = Color.FromRgb(153, 147, 214);

        #endregion COLORS

        #region FONTS
        /// <summary>
        /// iOS gets the plain font name; other platforms get the "file.ttf#Family" form that points
        /// at the bundled font file.
        /// </summary>
        public static string fontFamilyRegular = Device.RuntimePlatform == "iOS" ? "FSAlbertPro" : "FSAlbertPro.ttf#FSAlbertPro";
        public static string fontFamilyBold = Device.RuntimePlatform == "iOS" ? "FSAlbertPro-Bold" : "FSAlbertPro-Bold.ttf#FSAlbertPro-Bold";
        #endregion FONTS

        #region MISC VALUES
        /// <summary>
        /// Starts false and is replaced only by SetGlobalDebugMode when a "debugMode" setting
        /// exists.
        /// </summary>
        public static bool debugMode = false;
        /// <summary>
        /// Same RGB value as colorOrangeTertiary.
        /// </summary>
        public static Color customInvalidBackgroundColor = Color.FromRgb(236, 72, 0);
        public static Color customInvalidTextColor = Color.FromRgb(175, 2, 0);
        #endregion MISC VALUES

        #region GLOBAL LOGIN USER
        /// <summary>
        /// Shared across the app; nothing in this class assigns it, so it stays null until other
        /// code does.
        /// </summary>
        public static Users loggedUser;

        /// <summary>
        /// Null or empty input gives string.Empty rather than null. Only the first character is
        /// upper-cased and the rest is kept as is, so "hello World" becomes "Hello World".
        /// char.ToUpper uses the current culture.
        /// </summary>
        public static string ToUpperFirstLetter(this string source)
        {
            if (string.IsNullOrEmpty(source))
                return string.Empty;
            // convert to char array of the string
            char[] letters = source.ToCharArray();
            // upper case the first char
            letters[0] = char.ToUpper(letters[0]);
            // return the array made of the new char array
            return new string(letters);
        }
        #endregion GLOBAL LOGIN USER

        #region GLOBAL DEBUG MODE
        /// <summary>
        /// Only the exact value "1" turns debug mode on, and any other stored value turns it off.
        /// If no "debugMode" setting is stored, the current flag is kept.
        /// </summary>
        public static async Task SetGlobalDebugMode(TorraLinDB _database)
        {
            Settings myCurrentDebugSettings = await _database.GetSetting("debugMode");
            if (myCurrentDebugSettings != null)
            {
                if (myCurrentDebugSettings.Value == "1")
                    debugMode = true;
                else
                    debugMode = false;
            }
        }
        #endregion GLOBAL DEBUG MODE

        #region GLOBAL SERVER URL
        /// <summary>
        /// The stored value is used exactly as saved, with no trailing "/" added. Call and await
        /// this before reading the fixed addresses, or they still point at the default server.
        /// </summary>
        public static async Task SetGlobalServerURL(TorraLinDB _database)
        {
            Settings myCurrentServerURL = await _database.GetSetting("serverURL");
            if (myCurrentServerURL != null)
            {
                serverURL = myCurrentServerURL.Value;
                submitNodeURL = serverURL + "entity/node?_format=json";
                submitImageURL = serverURL + "entity/file?_format=hal_json";
                isServerOnlineURL = serverURL + "rest/session/token?_format=json";
            }
        }
        #endregion GLOBAL SERVER URL

        #region DYNAMIC URL'S

        public static string GetContentTypesURL(string _userID)
        {
            string initialURL = serverURL + "api/content_types/";
            string finalURL = "?_format=json";
            return(initialURL + _userID + finalURL);
        }

        public static string GetContentTypeControlsURL (string _machineName)
        {
            string initialURL = serverURL + "api/fields/";
            string finalURL = "?_format=json";
            return(initialURL + _machineName + finalURL);
        }

        public static string GetContentTermsURL(string _machineName)
        {
            string initialURL = serverURL + "get-terms/";
            string finalURL = "?_format=json";
            return(initialURL + _machineName + finalURL);
        }

        /// <summary>
        /// Has no id segment, only the connect path and the format query.
        /// </summary>
        public static string GetLoggedUserInfoURL()
        {
            string initialURL = serverURL + "jdrupal/connect";
            string finalURL = "?_format=json";
            return(initialURL + finalURL);
        }

		public static string GetUserInfoURL(string _uid)
		{
            string initialURL = serverURL + "user/";
            string finalURL = "?_format=json";
            return(initialURL + _uid + finalURL);
		}

        public static string GetDrupalNodeURL(string _nodeID)
        {
            string initialURL = serverURL + "customer/";
            string finalURL = "?_format=json";
            return (initialURL + _nodeID + finalURL);
        }

        /// <summary>
        /// Unlike the other builders, this one and the next add no "?_format=json" query.
        /// </summary>
        public static string GetSubmitLinksHrefURL(string _formID)
        {
            return serverURL + "rest/type/node/" + _formID;
        }

        public static string GetSubmitImageLinksHrefURL()
        {
            return serverURL + "rest/type/file/image";
        }

        #endregion DYNAMIC URL'S

        #region REUSE COMBO REFERENCES

        /// <summary>
        /// Returns the text between the last "(" and the last ")". For "Apple (42)", the last "("
        /// is at index 6, so idStart is 7; the last ")" is at 9, so idLength is 2 and the result is
        /// "42". Input with no "(" starts at index 0, so "42)" also gives "42".
        /// </summary>
        public static string GetComboCustomSelectedID(string _comboSelectedItem)
        {
            string selectedID = "";
            try
            {
                int idStart = _comboSelectedItem.LastIndexOf("(") + 1;
                // A ")" before the last "(" gives a negative length, which throws and falls
                // through to the empty result.
                int idLength = _comboSelectedItem.LastIndexOf(")") - idStart;
                // No ")" gives a negative length, and null input throws on LastIndexOf; both end
                // up in the catch.
                selectedID = _comboSelectedItem.Substring(idStart, idLength);
            }
            catch(Exception ex)
            {}
            // Stays "" whenever extraction throws.
            return selectedID;
        }

        #endregion REUSE COMBO REFERENCES

        #region VISIBILITY OF CUSTOM CONTROLS

        /// <summary>
        /// The value is reset whether the control is being shown or hidden. Most types toggle their
        /// mainContainer, but DateTimeCustom and ImageSelectorCustom toggle their own IsVisible.
        /// DateTimeCustom is reset to the current date and time, not cleared.
        /// AutocompleteTagsCustom and ImageSelectorCustom keep their content. Types not listed are
        /// ignored, and any exception is swallowed.
        /// </summary>
        public static void ShowOrHideCustomControl(object _objectCustom, bool _visibleState)
        {
            try
            {
                if (_objectCustom is EntryCustom)
                {
                    ((EntryCustom)_objectCustom).mainContainer.IsVisible = _visibleState;
                    ((EntryCustom)_objectCustom).Text = "";
                }
                else if (_objectCustom is EditorCustom)
                {
                    ((EditorCustom)_objectCustom).mainContainer.IsVisible = _visibleState;
                    ((EditorCustom)_objectCustom).Text = "";
                }
                else if (_objectCustom is DateTimeCustom)
                {
                    ((DateTimeCustom)_objectCustom).IsVisible = _visibleState;
                    ((DateTimeCustom)_objectCustom).DateRef.Date = DateTime.Now.Date;
                    ((DateTimeCustom)_objectCustom).TimeRef.Time = DateTime.Now.TimeOfDay;
                }
                else if (_objectCustom is SwitchCustom)
                {
                    ((SwitchCustom)_objectCustom).mainContainer.IsVisible = _visibleState;
                    ((SwitchCustom)_objectCustom).IsToggled = false;
                }
                else if (_objectCustom is SliderCustom)
                {
                    ((SliderCustom)_objectCustom).mainContainer.IsVisible = _visibleState;
                    ((SliderCustom)_objectCustom).Value = 0;
                    ((SliderCustom)_objectCustom).lblSliderValue.Text = $"{((SliderCustom)_objectCustom).Value:0}";
                }
                else if (_objectCustom is ComboCustom)
                {
                    ((ComboCustom)_objectCustom).mainContainer.IsVisible = _visibleState;
                    ((ComboCustom)_objectCustom).SelectedIndex = -1;
                    ((ComboCustom)_objectCustom).ManipulateConditionals((ComboCustom)_objectCustom);
                }
                else if (_objectCustom is ImageSelectorCustom)
                {
                    ((ImageSelectorCustom)_objectCustom).IsVisible = _visibleState;
                }
                else if (_objectCustom is AutocompleteCustom)
                {
                    ((AutocompleteCustom)_objectCustom).mainContainer.IsVisible = _visibleState;
                    ((AutocompleteCustom)_objectCustom).Text = "";
                }
                else if (_objectCustom is AutocompleteTagsCustom)
                {
                    ((AutocompleteTagsCustom)_objectCustom).mainContainer.IsVisible = _visibleState;
                }
                else if(_objectCustom is ComputedLocallyCustom)
                {
                    ((ComputedLocallyCustom)_objectCustom).mainContainer.IsVisible = _visibleState;
                    ((ComputedLocallyCustom)_objectCustom).Text = "";
                }
            }
            catch(Exception ex)
            {}
        }

        /// <summary>
        /// Looks up each named field in the page's controlsContainer and applies the visibility.
        /// Names that are not found are skipped. Only hiding cascades: a hidden control's dependent
        /// fields are hidden in turn, recursively. Showing a field does not re-show the fields that
        /// depend on it.
        /// </summary>
        public static void ChangeFieldVisibility (TorraLin.Views.ControlListPage _parentPage, List<string> _conditionedFields, bool _visibleState)
        {
            for (int i = 0; i < _conditionedFields.Count; i++)
            {
                object myFoundObject;
                myFoundObject = FindCustomObjectByName(_parentPage.controlsContainer, _conditionedFields[i].ToString());
                if (myFoundObject != null)
                {
                    ShowOrHideCustomControl(myFoundObject, _visibleState);

                    if (_visibleState == false)
                    {
                        // A found control without a customControl property yields null, and
                        // reading ConditionalDetails then throws.
                        ControlNew myControl = (ControlNew)ReturnValueObjectForObjectAndProperty(myFoundObject, "customControl");

                        //Follows the next conditioned chain if control has conditioned details...
                        if (myControl.ConditionalDetails != null)
                        {                    
                            // The first key of each conditional-details entry is taken as the name
                            // of a dependent field.
                            List<string> newConditionedFields = myControl.ConditionalDetails.Select(cd => cd.Keys.First()).ToList();
                            ChangeFieldVisibility(_parentPage, newConditionedFields, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks only at properties declared on the object's own runtime type, so a property
        /// inherited from a base class is not found and null is returned. Null is also returned
        /// when no property has that name.
        /// </summary>
        public static object ReturnValueObjectForObjectAndProperty(object myObject, string property)
        {
            IEnumerable<PropertyInfo> typeInfo = myObject.GetType().GetTypeInfo().DeclaredProperties;
            foreach (PropertyInfo prop in typeInfo)
            {
                if (prop.Name == property)
				{
					return prop.GetValue(myObject);
				}
            }
            return null;
        }


        /// <summary>
        /// Reads the field's fieldCollectionName by reflection, then searches the container for an
        /// AutocompleteTagsCustom with that name. If the property is missing or null, the lookup
        /// gets a null name. A control is returned only when one is found and its Name is non-null.
        /// </summary>
        public static AutocompleteTagsCustom FieldCollectionForFieldInControls (object field, StackLayout _container)
        {
			string _fieldCollectionName = (string)ReturnValueObjectForObjectAndProperty(field, "fieldCollectionName");
			var foundControl = FindCustomControlByName<AutocompleteTagsCustom>(_container, _fieldCollectionName);
            if(foundControl != null && foundControl.Name != null)
			{
				return foundControl;
			}
            else
			{
				return null;
			}
        }

        /// <summary>
        /// Depth-first search over the container's children. A child that has a Name property is
        /// compared but never descended into. Only children without one that are StackLayouts are
        /// searched recursively. A child whose Name is null makes ToString throw, and the catch
        /// then ends the whole search with null.
        /// </summary>
        public static object FindCustomObjectByName(StackLayout _container, string _name)
        {
            try
            {
                foreach (View childControl in _container.Children)
                {
                    // GetRuntimeProperty also finds public inherited properties, unlike the
                    // DeclaredProperties lookup used in ReturnValueObjectForObjectAndProperty.
                    PropertyInfo myProperty = childControl.GetType().GetRuntimeProperty("Name");
                    if (myProperty != null)
                    {
                        if (_name == myProperty.GetValue(childControl).ToString())
                        {
                            return childControl;
                        }
                    }
                    else
                    {
                        if (childControl is StackLayout)
                        {
                            var foundObject = FindCustomObjectByName((StackLayout)childControl, _name);
                            if (foundObject != null)
                            {
                                return foundObject;
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {}
            return null;
        }

        /// <summary>
        /// Looks for a control in _controlsList whose conditional keys include _name. The return
        /// type is object because there are three kinds of result. The on-screen control is
        /// returned if its fieldCollectionName is null. Null is returned if fieldCollectionName is
        /// set. Boolean false is returned when nothing matches or a step throws.
        /// </summary>
        public static object IsConditionedFromMainForm(StackLayout _container, List<ControlNew> _controlsList, string _name )
        {
            try
            {
                foreach (ControlNew control in _controlsList)
                {
                    if (control.HasConditionalDetails())
                    {
                        List<string> controlKeys = control.ConditionalDetails.Select(cd => cd.Keys.First()).ToList();

                        foreach (string controlKey in controlKeys)
                        {
                            if (_name == controlKey)
                            {
                                // If no on-screen control has this field name, controlObject is
                                // null and the next line throws, which ends in the catch and
                                // returns false.
                                object controlObject = FindCustomObjectByName(_container, control.ConfigDetails.field_name);
                                // A matching control whose type does not declare
                                // fieldCollectionName is passed over, and the search goes on with
                                // the remaining keys and controls.
                                foreach (PropertyInfo myChildProperty in controlObject.GetType().GetTypeInfo().DeclaredProperties)
                                {
                                    if (myChildProperty.Name == "fieldCollectionName")
                                    {
                                        if (myChildProperty.GetValue(controlObject) == null)
                                        {
                                            return controlObject;
                                        }
                                        else
                                        {
                                            return null;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            { }
            return false;
        }

        /// <summary>
        /// The same walk as FindCustomObjectByName, but only a child that is a T and has a Name is
        /// compared. Any other child is searched into if it is a StackLayout. Returns default(T),
        /// which is null for reference types, when nothing matches or any step throws.
        /// </summary>
        public static T FindCustomControlByName<T>(StackLayout _container, string _name)
        {
            try
            {
                foreach (View childControl in _container.Children)
                {
                    PropertyInfo myProperty = childControl.GetType().GetRuntimeProperty("Name");
                    if (childControl is T && myProperty != null)
                    {
                        if (_name == myProperty.GetValue(childControl).ToString())
                        {
                            return (T)Convert.ChangeType(childControl, typeof(T));
                        }
                    }
                    else
                    {
                        if (childControl is StackLayout)
                        {
                            var foundObject = FindCustomControlByName<T>((StackLayout)childControl, _name);
                            if (foundObject != null)
                            {
                                return foundObject;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            { }
            return default(T);
        }

        #endregion VISIBILITY OF CUSTOM CONTROLS
    }
}
