/*
 * Finds element types in the active Revit document whose URL parameter points at the configured
 * site and reads an eight-character classification from each. It posts those codes to the web API
 * and writes the returned values back as shared parameters, or removes those bindings when
 * clearing. A second path colours family instances in the active view by a status parameter on
 * their type, or resets that colour. getSharedParameterID stores the matched parameter name in the
 * static boundParameterName, and getItemClassification reads it afterwards, so a discovery scan
 * must run first. All per-element writes join the one transaction opened by updateTheParameters.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using GalaSoft.MvvmLight.Ioc;
using CalteVel.Common;
using CalteVel.Constants;
using CalteVel.RevitCommands.Legacy.Utilities;
using CalteVel.ViewModel;
using CalteVel.Model;
using System;
using CalteVel.Web;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using CalteVel.Properties;
using Newtonsoft.Json;
using System.Windows.Forms;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Color = System.Windows.Media.Color;

namespace CalteVel.RevitCommands.Legacy.Services
{
    /// <summary>
    /// Each public entry point takes the site URL from the MainViewModel registered in SimpleIoc.
    /// The only state kept between calls is boundParameterName.
    /// </summary>
    public static class SpecificationService
    {
        /// <summary>
        /// Holds the shared URL parameter name as stored, set by getSharedParameterID. It is null
        /// until the first match, is set only when a match is found and is never reset, so a later
        /// scan that finds nothing leaves the previous name in place.
        /// </summary>
        private static string boundParameterName;
        
        /// <summary>
        /// Imports data for the site's types in one pass and reports the outcome as a notification
        /// instead of throwing. No confirmation appears when the update returns false, for instance
        /// when the API returned no specs or no type matched one.
        /// </summary>
        public static void ImportSpecificationData(UIApplication uiApp)
        {
            var viewModel = SimpleIoc.Default.GetInstance<MainViewModel>();

            try
            {
                // Returns family symbols plus wall, roof and floor types, not instances, so the
                // parameters are written on types.
                var elements = GetUrlElements(uiApp.ActiveUIDocument, viewModel.Site);
                // When some types lack a family version, this call shows a Yes/No/Cancel prompt
                // and waits for the user's answer.
                if (updateTheParameters(uiApp, elements, false))
                {
                    NotificationManager.Notify("Spec Importer",
                    Prompts.DataImported + uiApp.ActiveUIDocument.Document.Title, messageType.confirmation);
                }
            }
            catch(Exception e)
            {
                // updateTheParameters throws ArgumentNullException with "Empty List" as its
                // parameter name, and that name is part of the exception message, which is how
                // this case is told apart from other failures.
                if(e.Message.Contains("Empty List"))
                {
                    NotificationManager.Notify("Warning!", Prompts.NoFamiliesWithURL, messageType.warning);
                }
                else
                {
                    NotificationManager.Notify("Error!", e.Message, messageType.error);
                }
                
            }
        }
        /// <summary>
        /// Runs the same collection and update as the import with clear set, but does not catch
        /// exceptions, so an empty match list reaches the caller as ArgumentNullException.
        /// </summary>
        public static bool ClearSpecificationData(UIApplication uiApp)
        {            
            var viewModel = SimpleIoc.Default.GetInstance<MainViewModel>();

            var elements = GetUrlElements(uiApp.ActiveUIDocument, viewModel.Site);

            // True only if at least one element had a matching spec and went through the clear
            // path without throwing.
            if (updateTheParameters(uiApp, elements, true))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// setBy names the type parameter to read. Only "ICONItemStatus" and "ICONFamilyStatus"
        /// lead to any colouring, and any other name leaves every bucket empty. SetElementOverrides
        /// changes the document, which Revit allows only inside an open transaction, and none is
        /// started here.
        /// </summary>
        public static void SetColor(UIApplication uiApp,string setBy)
        {
            var viewModel = SimpleIoc.Default.GetInstance<MainViewModel>();

            UIDocument uidoc = uiApp.ActiveUIDocument;
            Document doc = uidoc.Document;
            List<Element> obsolete = new List<Element>();
            List<Element> current = new List<Element>();

            List<Element> innovation = new List<Element>();

            List<Element> familyCurrent = new List<Element>();

            List<Element> familySuperseded = new List<Element>();

            // Gets instances rather than types, since view overrides are set per placed element;
            // the status itself is read from each instance's symbol.
            IList<FamilyInstance> elements = getFamilyInstanceList(uidoc, viewModel.Site);


            if (elements.Count > 0)
            {
                foreach (var element in elements)
                {
                    // The list is already typed as FamilyInstance, so this test is false only for
                    // a null entry.
                    if (element is FamilyInstance)
                    {
                        FamilySymbol symbol = element.Symbol;
                        // LookupParameter returns null when the type has no parameter of that
                        // name, and such elements are skipped.
                        Parameter statusParameter = symbol.LookupParameter(setBy);
                        
                        if (statusParameter != null)
                        {
                            string status = statusParameter.AsString();
                            if (!string.IsNullOrEmpty(status))
                            {
                                // Status strings are matched exactly and case-sensitively, so a
                                // value such as "current" or an unlisted status leaves the element
                                // uncoloured.
                                switch(setBy)
                                {
                                    case "ICONItemStatus":
                                        switch (status)
                                        {
                                            case "Obsolete":
                                                obsolete.Add(element);
                                                break;
                                            case "Current":
                                                current.Add(element);
                                                break;
                                            case "Innovation":
                                                innovation.Add(element);
                                                break;
                                        }
                                        break;
                                    case "ICONFamilyStatus":
                                        switch (status)
                                        {
                                            case "Current":
                                                familyCurrent.Add(element);
                                                break;
                                            case "Superseded":
                                                familySuperseded.Add(element);
                                                break;
                                        }
                                        break;
                                }
                            }
                        }
                    }
                }
                // Obsolete items and superseded families share SupersededColour, and both current
                // buckets share CurrentColour. Each setting must be a string ColorConverter
                // accepts, such as "#FF00FF00" or a named colour, or ConvertFromString throws.
                if (obsolete.Count > 0)
                {
                    Color c = (Color)System.Windows.Media.ColorConverter.ConvertFromString(Settings.Default.SupersededColour);
                    changeColor(uidoc, obsolete,c);
                }
                if (current.Count > 0)
                {
                    Color c = (Color)System.Windows.Media.ColorConverter.ConvertFromString(Settings.Default.CurrentColour);
                    changeColor(uidoc, current,c);
                }
                if (innovation.Count > 0)
                {
                    Color c = (Color)System.Windows.Media.ColorConverter.ConvertFromString(Settings.Default.InnovationColour);
                    changeColor(uidoc, innovation, c);
                }
                if (familyCurrent.Count > 0)
                {
                    Color c = (Color)System.Windows.Media.ColorConverter.ConvertFromString(Settings.Default.CurrentColour);
                    changeColor(uidoc, familyCurrent, c);
                }
                if (familySuperseded.Count > 0)
                {
                    Color c = (Color)System.Windows.Media.ColorConverter.ConvertFromString(Settings.Default.SupersededColour);
                    changeColor(uidoc, familySuperseded, c);
                }
                
                // Runs only when instances were found; with none the method changes nothing.
                doc.Regenerate();
            }
        }
        
        /// <summary>
        /// Clears only the projection line colour for instances linked to the site and keeps any
        /// other override in the active view.
        /// </summary>
        public static void ResetColor(UIApplication uiApp)
        {
            var viewModel = SimpleIoc.Default.GetInstance<MainViewModel>();

            UIDocument uidoc = uiApp.ActiveUIDocument;

            IList<FamilyInstance> instances = getFamilyInstanceList(uidoc, viewModel.Site);

            if(instances.Count > 0)
            {
                resetColors(uidoc, instances);
            }            
        }
        /// <summary>
        /// Reads the current overrides first so that only the projection line colour changes and
        /// the element's other overrides survive. The WPF alpha channel is dropped: #80FF0000
        /// becomes Revit colour 255, 0, 0.
        /// </summary>
        private static void changeColor(UIDocument doc, IList<Element> elements, Color myColor)
        {
            foreach (Element myElement in elements)
            {
                OverrideGraphicSettings ogs = doc.ActiveView.GetElementOverrides(myElement.Id);
                Autodesk.Revit.DB.Color newColor =
                    new Autodesk.Revit.DB.Color(myColor.R, myColor.G, myColor.B);
                ogs.SetProjectionLineColor(newColor);
                doc.ActiveView.SetElementOverrides(myElement.Id, ogs);
            }
        }
        private static void resetColors(UIDocument doc, IList<FamilyInstance> instances)
        {
            foreach (Element myElement in instances)
            {
                OverrideGraphicSettings ogs = doc.ActiveView.GetElementOverrides(myElement.Id);
                // InvalidColorValue removes the line colour override instead of setting a colour.
                ogs.SetProjectionLineColor(Autodesk.Revit.DB.Color.InvalidColorValue);
                doc.ActiveView.SetElementOverrides(myElement.Id, ogs);
            }
        }

        /// <summary>
        /// Writes or removes the spec fields for one element. newTransaction is passed down
        /// unchanged, and updateTheParameters passes false because it already holds an open
        /// transaction.
        /// </summary>
        private static void updateParameters(Element element, ItemSpec item, bool clear, bool setFamilyVersion, UIApplication uiApp,bool newTransaction)
        {
            Document doc = uiApp.ActiveUIDocument.Document;
            UIDocument uiDoc = uiApp.ActiveUIDocument;

            // The write path creates any missing parameter before setting it, so a type can gain
            // bindings it did not have before.
            if (!clear)
            {
                CreateOrUpdateParameter(element, uiApp, doc,uiDoc, "NS_Code", item.NS_Code,newTransaction);
                CreateOrUpdateParameter(element, uiApp, doc, uiDoc, "NRM_Code", item.NRM_Code, newTransaction);
                CreateOrUpdateParameter(element, uiApp, doc, uiDoc, "Uniclass", item.Uniclass, newTransaction);
                CreateOrUpdateParameter(element, uiApp, doc, uiDoc, "ICONClassificationIDVersion", item.ICONClassificationIDVersion, newTransaction);
                // ICONItemVersion is converted to text, with null becoming an empty string. An
                // empty value also makes CreateOrUpdateParameter call CreateParameter.
                CreateOrUpdateParameter(element, uiApp, doc, uiDoc, "ICONItemVersion", item.ICONItemVersion == null ? "" : item.ICONItemVersion.ToString(), newTransaction);
                CreateOrUpdateParameter(element, uiApp, doc, uiDoc, "ICONItemStatus", item.ICONItemStatus, newTransaction);
                CreateOrUpdateParameter(element, uiApp, doc, uiDoc, "ICONFamilyStatus", item.ICONFamilyStatus, newTransaction);
                // Set only when the user answered Yes or No to the missing-version prompt;
                // otherwise the family version on the type is left alone.
                if (setFamilyVersion)
                {
                    CreateOrUpdateParameter(element, uiApp, doc, uiDoc, "ICONFamilyVersion", item.ICONFamilyVersion.ToString(), newTransaction);
                }

                // Extra fields returned by the API are written under their own names, with a null
                // value stored as an empty string.
                foreach (KeyValuePair<string, string> entry in item.OtherParameters)
                {
                    var value = entry.Value ?? "";
                    
                    CreateOrUpdateParameter(element, uiApp, doc, uiDoc, entry.Key, value, newTransaction);
                }
            }
            else
            {
                // Clearing removes parameter bindings from the whole document, not values from
                // this element, so the element argument goes unused here. Each later element
                // repeats the same removals, which find nothing once a binding is gone.
                // ICONFamilyVersion is not among the names removed.
                DeleteParameter(uiApp.Application,uiApp.ActiveUIDocument.Document, "NS_Code",newTransaction);
                DeleteParameter(uiApp.Application, uiApp.ActiveUIDocument.Document, "NRM_Code", newTransaction);
                DeleteParameter(uiApp.Application, uiApp.ActiveUIDocument.Document, "Uniclass", newTransaction);
                DeleteParameter(uiApp.Application, uiApp.ActiveUIDocument.Document, "ICONClassificationIDVersion", newTransaction);
                DeleteParameter(uiApp.Application, uiApp.ActiveUIDocument.Document, "ICONItemVersion", newTransaction);
                DeleteParameter(uiApp.Application, uiApp.ActiveUIDocument.Document, "ICONItemStatus", newTransaction);
                DeleteParameter(uiApp.Application, uiApp.ActiveUIDocument.Document, "ICONFamilyStatus", newTransaction);

                foreach (KeyValuePair<string, string> entry in item.OtherParameters)
                {
                    DeleteParameter(uiApp.Application, uiApp.ActiveUIDocument.Document, entry.Key,newTransaction);
                }
            }
        }
        /// <summary>
        /// Finds the first binding whose definition name equals name exactly, case included, and
        /// removes that binding from the document's binding map. Any exception is swallowed, so a
        /// failed removal gives no sign.
        /// </summary>
        private static void DeleteParameter(Application app,Document doc,string name, bool newTransaction)
        {
            try
            {
                // Takes the binding map from the application's active document, while the
                // transaction below uses doc; callers pass the active document for both.
                UIApplication uiapp = new UIApplication(app);
                BindingMap bindingMap = uiapp.ActiveUIDocument.Document.ParameterBindings;
                var myIterator = bindingMap.ForwardIterator();
                myIterator.Reset();
                Definition definition = null;

                while (myIterator.MoveNext())
                {
                    if (myIterator.Key != null && myIterator.Key.Name.Equals(name))
                    {
                        definition = myIterator.Key;
                        break;
                    }
                }
                if (definition != null)
                {
                    // When newTransaction is false the transaction is never started, and the
                    // removal relies on one the caller already has open.
                    Transaction t = new Transaction(doc, "Update Revit Type");
                    if (newTransaction)
                        t.Start();

                    bindingMap.Remove(definition);

                    if (newTransaction)
                        t.Commit();
                }
            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// Makes up to three attempts to reach a writable parameter. It creates a binding when the
        /// parameter is missing or the value is empty, then looks again. If the parameter is still
        /// missing, it refreshes bindings for the element's category and looks once more. A warning
        /// naming the element and value is shown only if all of these fail.
        /// </summary>
        private static void CreateOrUpdateParameter(Element element, UIApplication uiApp, Document doc, UIDocument uidoc, string propName, string propValue,bool newTransaction)
        {
            
            // An empty propValue also goes through CreateParameter, even when the parameter
            // already exists.
            if (GetParameter(element, propName) == null || string.IsNullOrEmpty(propValue))
            {
                SharedParamBinder.CreateParameter(propName, doc, uiApp);
            }
            Parameter param = GetParameter(element, propName);
            if (param != null)
            {                
                SharedParamBinder.UpdateParameter(element, propName, propValue, doc,newTransaction);
            }
            else
            {
                //try refresh the view
                SharedParamBinder.RefreshParameters(propName, uidoc, uiApp, element.Category,newTransaction);

                if (GetParameter(element, propName) != null)
                {
                    SharedParamBinder.UpdateParameter(element, propName, propValue, doc, newTransaction);
                }
                else
                {
                    // The warning does not stop the caller, which goes on to the next field.
                    NotificationManager.Notify(element.Name, propName + " parameter cannot be updated to " + propValue, messageType.warning);
                }                
            }
        }

        /// <summary>
        /// LookupParameter matches by name and returns null when the element has no such parameter.
        /// </summary>
        public static Parameter GetParameter(Element element, string parameterName)
        {
            return element.LookupParameter(parameterName);
        }
        /// <summary>
        /// Builds one request for all valid classifications and asks the user how to treat types
        /// without a family version. It then posts the request and applies the best matching spec
        /// to each element inside one transaction. Returns true when at least one element was
        /// updated.
        /// </summary>
        private static Boolean updateTheParameters(UIApplication uiApp, IList<Element> elements ,bool clear)
        {
            if(elements.Count == 0)
            {
                // ImportSpecificationData catches this by its message text; a null list would
                // throw NullReferenceException here instead.
                throw new ArgumentNullException("Empty List");
            }
            // updated counts elements that received a spec. pass counts elements skipped for an
            // invalid classification or a thrown exception. An element with a valid classification
            // but no matching spec adds to neither.
            int updated = 0;
            int pass = 0;
            MainViewModel viewModel = SimpleIoc.Default.GetInstance<MainViewModel>();
            List<SpecImportPost> posts = new List<SpecImportPost>();
            List<SpecImportPost> unversionedPosts = new List<SpecImportPost>();

            // This first pass only builds the request; nothing is written to the document yet.
            foreach (Element element in elements)
            {
                string classification = getItemClassification(element);  
                if(checkClassification(classification))
                {
                    string familyVersion = string.Empty;
                    // The type's own ICONFamilyVersion value decides whether it counts as
                    // versioned. AsString yields null for a parameter that does not store text,
                    // and IsNullOrWhiteSpace treats that as missing.
                    var iconFamilyVersion = element.LookupParameter("ICONFamilyVersion");
                    if (iconFamilyVersion != null)
                    {
                        familyVersion = iconFamilyVersion.AsString();
                    }

                    if (!string.IsNullOrWhiteSpace(familyVersion))
                    {
                        posts.Add(new SpecImportPost()
                        {
                            Classification = classification,
                            ICONFamilyVersion = familyVersion
                        });
                    }
                    else
                    {
                        // Unversioned types are requested as version "1" and kept apart until the
                        // user's answer decides whether they are sent.
                        unversionedPosts.Add(new SpecImportPost()
                        {
                            Classification = classification,
                            ICONFamilyVersion = "1"
                        });
                    }
                    
                }
            }
            // Yes sets setFamilyVersion, Cancel sets cancel and No leaves both false. When
            // clearing no prompt is shown, so both stay false.
            bool setFamilyVersion = false;
            bool cancel = false;

            if(unversionedPosts.Count > 0)
            {
                if (!clear)
                {
                    DialogResult res = MessageBox.Show($"The Specification Importer has found that one or more Families do not currently have a Family Version set.{Environment.NewLine}{Environment.NewLine}" +
                        $"You now have three options:{Environment.NewLine}{Environment.NewLine}" +
                        $"1. If you would like to set the empty Family Version numbers to the latest Family Version as set on the Specs & Standards website, please click ‘Yes’.{Environment.NewLine}{Environment.NewLine}" +
                        $"2. To set the empty Family Version numbers to 1 so that you can then manually check the Family Versions, please click ‘No’.{Environment.NewLine}{Environment.NewLine}" +
                        $"3. To only import data into Families that have a valid Family Version number, please click ‘Cancel’.{Environment.NewLine}{Environment.NewLine}" +
                        $"For further information, once this routine has completed, please click ‘Help’ and then refer to the ‘Specification Importer’ page.", "Family Version Number(s) Not Set: Update to Latest Version?",
                         MessageBoxButtons.YesNoCancel,
                         MessageBoxIcon.Question);

                    if (res == DialogResult.Yes)
                    {
                        setFamilyVersion = true;
                    }
                    if (res == DialogResult.Cancel)
                    {
                        cancel = true;
                    }
                }
            }
            // The unversioned requests are added unless the user cancelled; when clearing they are
            // always added.
            if((unversionedPosts.Count > 0 && !cancel) || clear)
            {
                posts.AddRange(unversionedPosts);
            }
            

            // The body is the JSON array of posts, sent with a form-urlencoded content type. The
            // application version id is added as the ClientAppVersionId query value.
            var content = new StringContent(JsonConvert.SerializeObject(posts.Distinct()), Encoding.UTF8, "application/x-www-form-urlencoded");
            List<ItemSpec> specs = new List<ItemSpec>();
            var specResult = ICONAPI.PostAndHandleErrors<ItemSpecResult>(Queries.ItemSpec
                    .AddQuery("ClientAppVersionId",
                        ApplicationVersionId.GetApplicationVersionId().ToString()),
                    content);
            // A null result leaves specs empty, so no element finds a spec, updated stays 0 and
            // the method returns false.
            if (specResult != null)
            {
                specs = specResult.ItemSpecs;
            }

            //now create a transaction to save the parameters.
            Transaction t = new Transaction(uiApp.ActiveUIDocument.Document);
            // One transaction covers every element, which is why updateParameters below gets
            // newTransaction false; DeleteParameter and CreateOrUpdateParameter then write inside
            // it.
            t.Start("Updating Parameters");
            foreach (Element element in elements)
            {
                // The counter shown is updated plus pass plus one, so it does not advance for an
                // element that has a valid classification but no spec.
                viewModel.MessageOverlayText = clear ? "Clearing data" : ($"Importing {updated + pass + 1} of {elements.Count}");
                
                // Pumps the Windows message queue so the overlay text can repaint while this loop
                // runs.
                System.Windows.Forms.Application.DoEvents();

                // The classification is read again rather than kept from the first pass. It is
                // matched against the specs returned for all elements together.
                var combinedClassification = getItemClassification(element);

                if (checkClassification(combinedClassification))
                {
                    try
                    {
                        string familyVersion = string.Empty;

                        var iconFamilyVersion = element.LookupParameter("ICONFamilyVersion");
                        if (iconFamilyVersion != null)
                        {
                            familyVersion = iconFamilyVersion.AsString();
                        }

                        // Picks the spec whose ICONClassificationIDVersion contains this
                        // classification, preferring the highest item version and then the highest
                        // family version. Of matching specs at item 2 family 3 and item 2 family
                        // 5, the second wins, but a spec at item 3 family 1 would beat both.
                        var spec = specs
                        .Where(i => i.ICONClassificationIDVersion.Contains(combinedClassification))
                        .OrderByDescending(i => i.ICONItemVersion)
                        .ThenByDescending(i => i.ICONFamilyVersion)  //get the latest version of both
                        .FirstOrDefault();

                        // After Cancel, an unversioned type was not sent. It can still match a
                        // spec returned for another type with the same classification, and is then
                        // updated.
                        if (spec != null)
                        {                            
                            // When the user chose No, elements that had no family version get
                            // version 1 instead of the latest one; a version of -1 is left as
                            // returned. The spec is copied first, as types that have a version may
                            // share it.
                            if(unversionedPosts.Count > 0 && !setFamilyVersion && !clear && !cancel)
                            {
                                if(string.IsNullOrWhiteSpace(familyVersion))
                                {
                                    if (spec.ICONFamilyVersion != -1)
                                    {
                                        spec = JsonConvert.DeserializeObject<ItemSpec>(JsonConvert.SerializeObject(spec));
                                        spec.ICONFamilyVersion = 1;
                                    }
                                }
                            }
                            else
                            {
                                // On Yes, a spec with a real family version also marks the family
                                // Current. This changes the spec object held in specs, so every
                                // later element matching it gets the same status.
                                if (setFamilyVersion)
                                {
                                    if (spec.ICONFamilyVersion != -1)
                                    {
                                        spec.ICONFamilyStatus = "Current";
                                    }
                                }
                            }

                            // The fourth argument is true on Yes or No, so ICONFamilyVersion is
                            // written from the spec for every element, and after No it is 1 for
                            // types that had none. With no unversioned types at all it is false
                            // and the family version is not written. The clear path ignores it.
                            updateParameters(element, spec, clear,(setFamilyVersion || (!cancel && unversionedPosts.Count > 0)), uiApp,false);
                            updated++;                            
                        }
                    }
                    catch (Exception)
                    {
                        //wrong version of element
                        pass++;

                    }

                }
                else
                {
                    // Counts elements whose URL does not yield a valid classification as skipped.
                    pass++;
                }
            }
            // Commits every write and removal made in the loop together.
            t.Commit();
            t.Dispose();

            if(updated > 0)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Collects the site-linked types that the import updates: family symbols found through the
        /// shared or the built-in URL parameter, followed by wall, roof and floor types.
        /// </summary>
        private static IList<Element> GetUrlElements(UIDocument uidoc, string url)
        {
            IList<Element> elements = getAllElements(uidoc);                        
            string url_param_name = getSharedParameterNameFromURL(url);
            // Besides the id, this call sets boundParameterName, which getItemClassification
            // depends on afterwards.
            ElementId parameterID = getSharedParameterID(elements, url_param_name);            
            List<Element> symbolList = getSymbols(uidoc.Application, parameterID, url);
            List<Element> systemFamilies = getSystemFamilies(uidoc.Application, parameterID, url);
            symbolList.AddRange(systemFamilies);
            return symbolList;
        }
        private static string getSharedParameterNameFromURL(string url)
        {
            var converted_url = url.Replace("https://", "").Replace("http://", "").Replace("www.", "").Replace("demo.", "");
            int occurence = converted_url.IndexOf(".", 0);
            return converted_url.Substring(0, occurence);
        }
        /// <summary>
        /// Scans every type's parameters for a shared one whose name matches paramName
        /// case-insensitively. The first match that has a value on its type ends both loops,
        /// records the name as stored and returns its id. With no match the result is null.
        /// </summary>
        private static ElementId getSharedParameterID(IList<Element> elements, string paramName)
        {
            //first let's find the shared parameter for the url. we'll do this by scanning what's bound in the current document.
            //http://thebuildingcoder.typepad.com/blog/2013/12/filter-for-element-with-string-parameter-value.html
            ElementId parameterId = null;
            if (elements.Count > 0)
            {
                foreach (Element e in elements)
                {
                    if (e.Parameters.IsEmpty == false)
                    {
                        foreach (Parameter param in e.Parameters)
                        {
                            if (param.IsShared)
                            {
                                if (param.Definition.Name.ToLower() == paramName.ToLower())
                                {
                                    // Types that carry the parameter but leave it empty are passed
                                    // over, so the id comes from a type with a value.
                                    if(e.LookupParameter(param.Definition.Name).HasValue)
                                    {
                                        boundParameterName = param.Definition.Name;
                                        parameterId = e.LookupParameter(param.Definition.Name).Id;
                                        break;
                                    }                                    
                                }
                            }

                        }
                    }

                    if (parameterId != null)
                        break;
                }
            }
           
            return parameterId;
        }
        /// <summary>
        /// Returns only family symbols, each once, from the elements whose URL parameter contains
        /// the site host.
        /// </summary>
        private static List<Element> getSymbols(Autodesk.Revit.UI.UIApplication uiApp, ElementId parameterID, string url)
        {
            //then, using the filter, grab only the objects in the document that have the filtered shared parameter.
            List<Element> list = new List<Element>();
            IList<Element> elements = new List<Element>();
            if (parameterID != null)
            {
                //this method will only return FamilyInstances and not wallTypes which is why we need to do the wallType stuff    
                elements = GetElementsWithSharedParameterPopulated(uiApp.ActiveUIDocument, parameterID, url);
            }

            // Falls back to the built-in model URL parameter when no shared parameter was found or
            // it matched nothing.
            if (elements.Count == 0)//this is the no shared params area
            {
                //This is used for structural framing in some libraries. Their shared parameter can be blank so we do a builtin parameter check for their uri
                elements = GetElementsWithBuiltInParameter(uiApp.ActiveUIDocument, url);
            }

            foreach (Element e in elements)
            {
                // The collector also returns instances and other elements that pass the filter;
                // only FamilySymbol entries are kept.
                if (e is FamilySymbol)
                {
                    FamilySymbol symbol = (FamilySymbol)e;
                    if (!list.Contains(symbol))
                    {
                        list.Add(symbol);
                    }
                }

            }

            return list;
        }
        /// <summary>
        /// Adds wall, roof and floor system types in that order. Each helper applies the same
        /// shared-then-built-in fallback within its own category.
        /// </summary>
        private static List<Element> getSystemFamilies(Autodesk.Revit.UI.UIApplication uiApp, ElementId parameterID, string url)
        {
            List<Element> elementList = new List<Element>();
            elementList.AddRange(getWalls(uiApp, parameterID, url));
            elementList.AddRange(getRoofs(uiApp, parameterID, url));
            elementList.AddRange(getFloors(uiApp, parameterID, url));
            return elementList;
        }
        private static IList<Element> GetElementsWithSharedParameterPopulated(UIDocument doc, ElementId paramID,string url)
        {
            // parameter value provider
            Autodesk.Revit.DB.ParameterValueProvider myVlp
              = new Autodesk.Revit.DB.ParameterValueProvider(paramID);

            // string contains comparison.

            Autodesk.Revit.DB.FilterStringRuleEvaluator myFsre
              = new Autodesk.Revit.DB.FilterStringContains();

            Autodesk.Revit.DB.FilterRule myFrule
              = new Autodesk.Revit.DB.FilterStringRule(
                myVlp, myFsre, getHost(url));

            Autodesk.Revit.DB.ElementParameterFilter myPfilter
              = new Autodesk.Revit.DB.ElementParameterFilter(
                myFrule);

            // apply the filter to the elements in the active document
            // use shared parameter applied to wall types; you could also use category filter for wall category

            // Use FilteredElementCollector to collect all the family instances, then apply the filter and return the found element collection:

            return new Autodesk.Revit.DB.FilteredElementCollector(doc.Application.ActiveUIDocument.Document)
              .WherePasses(myPfilter)
              .ToElements();
        }
        /// <summary>
        /// Uses the same host filter as the overload above, narrowed to one built-in category.
        /// </summary>
        private static IList<Element> GetElementsWithSharedParameterPopulated(UIDocument doc, ElementId paramID, string url, BuiltInCategory category)
        {
            // parameter value provider
            Autodesk.Revit.DB.ParameterValueProvider myVlp
              = new Autodesk.Revit.DB.ParameterValueProvider(paramID);

            // string contains comparison.

            Autodesk.Revit.DB.FilterStringRuleEvaluator myFsre
              = new Autodesk.Revit.DB.FilterStringContains();

            Autodesk.Revit.DB.FilterRule myFrule
              = new Autodesk.Revit.DB.FilterStringRule(
                myVlp, myFsre, getHost(url));

            Autodesk.Revit.DB.ElementParameterFilter myPfilter
              = new Autodesk.Revit.DB.ElementParameterFilter(
                myFrule);
            Autodesk.Revit.DB.ElementCategoryFilter myCategoryFilter = new Autodesk.Revit.DB.ElementCategoryFilter(category);

            // apply the filter to the elements in the active document
            // use shared parameter applied to wall types; you could also use category filter for wall category

            // Use FilteredElementCollector to collect all the family instances, then apply the filter and return the found element collection:

            return new Autodesk.Revit.DB.FilteredElementCollector(doc.Application.ActiveUIDocument.Document)
              .WherePasses(myPfilter).WherePasses(myCategoryFilter)
              .ToElements();
        }
        /// <summary>
        /// Applies the same contains-host test to the built-in ALL_MODEL_URL parameter, whose id is
        /// built from the enum value converted to an integer.
        /// </summary>
        private static IList<Element> GetElementsWithBuiltInParameter(UIDocument doc, string url)
        {
            Autodesk.Revit.DB.ParameterValueProvider myVlp
              = new Autodesk.Revit.DB.ParameterValueProvider(
                new Autodesk.Revit.DB.ElementId(
                  System.Convert.ToInt32(Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_URL)));

            Autodesk.Revit.DB.FilterStringRuleEvaluator myFsre
              = new Autodesk.Revit.DB.FilterStringContains();

            Autodesk.Revit.DB.FilterRule myFrule
              = new Autodesk.Revit.DB.FilterStringRule(
                myVlp, myFsre, getHost(url));

            Autodesk.Revit.DB.ElementParameterFilter myPfilter
              = new Autodesk.Revit.DB.ElementParameterFilter(
                myFrule);

            // apply the filter

            return new Autodesk.Revit.DB.FilteredElementCollector(doc.Application.ActiveUIDocument.Document)
              .WherePasses(myPfilter)
              .ToElements();
        }
        /// <summary>
        /// Built-in URL variant restricted to one category, used when the shared parameter gave no
        /// result for walls, floors or roofs.
        /// </summary>
        private static IList<Element> GetElementsWithBuiltInParameter(UIDocument doc, string url, BuiltInCategory category)
        {
            Autodesk.Revit.DB.ParameterValueProvider myVlp
              = new Autodesk.Revit.DB.ParameterValueProvider(
                new Autodesk.Revit.DB.ElementId(
                  System.Convert.ToInt32(Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_URL)));

            Autodesk.Revit.DB.FilterStringRuleEvaluator myFsre
              = new Autodesk.Revit.DB.FilterStringContains();

            Autodesk.Revit.DB.FilterRule myFrule
              = new Autodesk.Revit.DB.FilterStringRule(
                myVlp, myFsre, getHost(url));

            Autodesk.Revit.DB.ElementParameterFilter myPfilter
              = new Autodesk.Revit.DB.ElementParameterFilter(
                myFrule);

            Autodesk.Revit.DB.ElementCategoryFilter myCategoryFilter = new Autodesk.Revit.DB.ElementCategoryFilter(category);

            // apply the filter

            return new Autodesk.Revit.DB.FilteredElementCollector(doc.Application.ActiveUIDocument.Document)
              .WherePasses(myPfilter).WherePasses(myCategoryFilter)
              .ToElements();
        }
        /// <summary>
        /// Keeps wall types whose Kind is Basic, Curtain or Unknown and leaves out stacked types
        /// and any other kind. Exceptions from a single element are swallowed, so one bad element
        /// does not stop the scan.
        /// </summary>
        private static List<Element> getWalls(Autodesk.Revit.UI.UIApplication uiApp, ElementId paramID, string url)
        {
            List<Element> list = new List<Element>();
            IList<Element> elements = new List<Element>();
            if (paramID != null)
            {
                //this method will only return FamilyInstances and not wallTypes which is why we need to do the wallType stuff    
                elements = GetElementsWithSharedParameterPopulated(uiApp.ActiveUIDocument, paramID, url, BuiltInCategory.OST_Walls);
            }

            if (elements.Count == 0)//this is the no shared params area
            {
                //This is used for structural framing in some libraries. Their shared parameter can be blank so we do a builtin parameter check for their uri
                elements = GetElementsWithBuiltInParameter(uiApp.ActiveUIDocument, url, BuiltInCategory.OST_Walls);
            }
            if (elements != null)
            {
                foreach (Element e in elements)
                {
                    try
                    {
                        if (e is WallType)
                        {
                            //using kind tells us if it's a system family basic wall, not whether it's a stacked wall, curtain wall, or a wall family that has been loaded. Those exists in the FamilyInstance call
                            switch (((WallType)e).Kind)
                            {
                                case WallKind.Unknown:
                                    list.Add(e);
                                    break;
                                case WallKind.Basic:
                                    list.Add(e);
                                    break;
                                case WallKind.Curtain:
                                    list.Add(e);
                                    break;
                                case WallKind.Stacked:
                                    break;
                                default:
                                    break;
                            }
                        }

                    }

                    catch (Exception)
                    {
                    }
                }
            }

            return list;
        }
        /// <summary>
        /// Keeps only FloorType elements from the category result, so floor instances matched by
        /// the same filter are dropped.
        /// </summary>
        private static IList<Element> getFloors(Autodesk.Revit.UI.UIApplication uiApp, ElementId paramID, string url)
        {
            List<Element> list = new List<Element>();
            IList<Element> elements = new List<Element>();
            if (paramID != null)
            {
                //this method will only return FamilyInstances and not wallTypes which is why we need to do the wallType stuff    
                elements = GetElementsWithSharedParameterPopulated(uiApp.ActiveUIDocument, paramID, url, BuiltInCategory.OST_Floors);
            }

            if (elements.Count == 0)//this is the no shared params area
            {
                //This is used for structural framing in some libraries. Their shared parameter can be blank so we do a builtin parameter check for their uri
                elements = GetElementsWithBuiltInParameter(uiApp.ActiveUIDocument, url, BuiltInCategory.OST_Floors);
            }

            if (elements != null)
            {
                foreach (Element e in elements)
                {
                    try
                    {
                        if (e is FloorType)
                        {
                            list.Add(e);
                        }
                    }

                    catch (Exception)
                    {
                    }
                }
            }


            return list;
        }

        /// <summary>
        /// Applies the same steps as getFloors to roofs, keeping only RoofType elements.
        /// </summary>
        private static IList<Element> getRoofs(Autodesk.Revit.UI.UIApplication uiApp, ElementId paramID, string url)
        {
            List<Element> list = new List<Element>();
            IList<Element> elements = new List<Element>();
            if (paramID != null)
            {
                //this method will only return FamilyInstances and not wallTypes which is why we need to do the wallType stuff    
                elements = GetElementsWithSharedParameterPopulated(uiApp.ActiveUIDocument, paramID, url, BuiltInCategory.OST_Roofs);
            }

            if (elements.Count == 0)//this is the no shared params area
            {
                //This is used for structural framing in some libraries. Their shared parameter can be blank so we do a builtin parameter check for their uri
                elements = GetElementsWithBuiltInParameter(uiApp.ActiveUIDocument, url, BuiltInCategory.OST_Roofs);
            }

            if (elements != null)
            {
                foreach (Element e in elements)
                {
                    try
                    {
                        if (e is RoofType)
                        {
                            list.Add(e);
                        }
                    }

                    catch (Exception)
                    {
                    }
                }
            }


            return list;
        }

        /// <summary>
        /// Reads the type's classification from the shared URL parameter found by
        /// getSharedParameterID, falling back to the built-in model URL parameter when that is
        /// missing or empty, and returns at most the last 8 characters. Until an earlier scan in the
        /// same session has set boundParameterName, only the built-in parameter is read.
        /// </summary>
        private static string getItemClassification(Element element)
        {
            Parameter param = boundParameterName == null ? null : element.LookupParameter(boundParameterName);
            string item_string = string.Empty;
            string item_classification = string.Empty;
            if (param != null)
            {
                item_string = param.AsString();
            }
            if (string.IsNullOrEmpty(item_string))//try the built-in URL parameter of the type
            {
                param = element.get_Parameter(BuiltInParameter.ALL_MODEL_URL);
            }
            // When the shared parameter had text, param still points at it here, so that text is
            // read again; otherwise the built-in URL is read.
            item_classification = param.AsString();

            if (!string.IsNullOrEmpty(item_classification))
            {
                // A URL ending in "/Abc-1234" yields "Abc-1234", which checkClassification
                // accepts.
                return item_classification.GetLast(8);
            }
            else
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Returns the last tail_length characters, or the whole string when it is that long or
        /// shorter: "abcdefghij" with 8 gives "cdefghij", and "abc" stays "abc". Declared as an
        /// extension so calls read as value.GetLast(8); a null string throws.
        /// </summary>
        private static string GetLast(this string s, int tail_length)
        {
            if (tail_length >= s.Length)
                return s;
            return s.Substring(s.Length - tail_length);
        }
        /// <summary>
        /// Accepts only eight characters with the first hyphen at index 3 and a letter at index 0.
        /// "Abc-1234" passes, "Ab-12345" fails because its hyphen is at index 2, and "1bc-1234"
        /// fails on the first character. Later hyphens are not checked.
        /// </summary>
        private static Boolean checkClassification(string itemClassification)
        {
            if (!string.IsNullOrEmpty(itemClassification))
            {
                //since external changes sometimes mess up the number, let's validate the format before we send it off
                if (itemClassification.Length == 8)
                {
                    if (itemClassification.IndexOf("-") == 3)
                    {
                        if (char.IsLetter(itemClassification, 0))
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }


            }
            else
            {
                return false;
            }

        }
        /// <summary>
        /// Returns element types only, never instances; this is the set scanned for the shared URL
        /// parameter name.
        /// </summary>
        private static IList<Element> getAllElements(UIDocument uiDoc)
        {
            FilteredElementCollector fec = new FilteredElementCollector(uiDoc.Application.ActiveUIDocument.Document);
            return fec.WhereElementIsElementType().ToElements();
        }
        /// <summary>
        /// Runs the same discovery as GetUrlElements but keeps placed family instances, each once.
        /// Any exception goes to ISExceptionHandling, and the list built so far is returned,
        /// possibly empty.
        /// </summary>
        private static IList<FamilyInstance> getFamilyInstanceList(UIDocument uidoc, string url)
        {
            List<FamilyInstance> list = new List<FamilyInstance>();
            try
            {
                IList<Element> elements = getAllElements(uidoc);
                string url_param_name = getSharedParameterNameFromURL(url);
                ElementId parameterID = getSharedParameterID(elements, url_param_name);
                IList<Element> elementList = new List<Element>();

                if (parameterID != null)
                {
                    //this method will only return FamilyInstances and not wallTypes which is why we need to do the wallType stuff    
                    elementList = GetElementsWithSharedParameterPopulated(uidoc, parameterID, url);
                }

                if (elementList.Count == 0)//this is the no shared params area
                {
                    //This is used for structural framing in some libraries. Their shared parameter can be blank so we do a builtin parameter check for their uri
                    elementList = GetElementsWithBuiltInParameter(uidoc, url);
                }

                foreach (Element e in elementList)
                {
                    if (e is FamilyInstance)
                    {
                        FamilyInstance instance = (FamilyInstance)e;

                        if (!list.Contains(instance))
                        {
                            list.Add(instance);
                        }
                    }
                }
            }
                    

            catch (Exception ex)
            {
                RevitCommands.Legacy.Utilities.ISExceptionHandling.ManageException(ex,"FamilyUpdate.FamilyInstanceList", ex.Message);
            }
            

            return list;
        }
        
        private static string getHost(string url)
        {
            Uri uri = new Uri(url);
            var host = uri.Host;
            return host.Replace("www.", "");
        }
        
    }
}
