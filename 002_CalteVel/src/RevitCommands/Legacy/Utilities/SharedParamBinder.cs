using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Binding = Autodesk.Revit.DB.Binding;

namespace CalteVel.RevitCommands.Legacy.Utilities
{
    /// <summary>
    /// Binds text shared parameters from the ICON group of ICONParameters.txt to model categories
    /// and writes their values. When the newTransaction argument is false, the caller must already
    /// have a transaction open on the document, because Revit only allows model changes inside one.
    /// </summary>
    class SharedParamBinder
    {
        public enum BindSharedParamResult
        {
            eAlreadyBound,
            eSuccessfullyBound,
            eWrongParamType,
            eWrongBindingType,
            eFailed,
            eCannotBindToThisCategory
        }

        /// <summary>
        /// Update the ICONFamilyVersion parameter
        /// </summary>
        /// <param name="fam">the family to add the parameter to</param>
        /// <param name="app">The Revit UIApplication</param>  
        /// <returns>Whether the parameter is bound to the family category and its types were stamped.</returns>
        public static bool BindICONFamilyVersion(Family fam, int familyVersion, UIApplication app, bool newTransaction)
        {
            DefinitionFile myDefinitionFile = GetOrCreateSharedParamsFile(app.Application);

            //First, Create or use if exists the ICONParameters Parameters and bind the ICONFamilyVersion parameter to the family
            BindSharedParamResult res = SharedParamBinder.BindSharedParam(app, app.ActiveUIDocument, myDefinitionFile, fam.FamilyCategory, "ICONFamilyVersion", "ICON", true, false, newTransaction);
            // Types are stamped only when the parameter is bound to the family category, whether
            // by this call or earlier.
            if (res == BindSharedParamResult.eSuccessfullyBound || res == BindSharedParamResult.eAlreadyBound)
            {
                foreach (ElementId familySymbolId in fam.GetFamilySymbolIds())
                {
                    //Update all family types value
                    FamilySymbol symbol = app.ActiveUIDocument.Document.GetElement(familySymbolId) as FamilySymbol;
                    // The version is stored as text, so 3 becomes "3" and goes through the String
                    // branch of UpdateParameter.
                    UpdateParameter(symbol, "ICONFamilyVersion", familyVersion.ToString(), app.ActiveUIDocument.Document, newTransaction);
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Update a parameter on a Element
        /// </summary>
        /// <param name="element">Element for the parameter</param>
        /// <param name="ParameterName">The name of the parameter</param>
        /// <param name="ParameterValue">Value for the parameter</param>
        /// <param name="doc">The current open document</param>
        /// <returns>Whether the update succeeded or not.</returns>
        public static bool UpdateParameter(Element element, string ParameterName, string ParameterValue, Document doc, bool newTransaction)
        {
            Transaction trans = null;
            try
            {
                Parameter param = element.LookupParameter(ParameterName);
                if (param != null)
                {
                    trans = new Transaction(doc);
                    if (newTransaction)
                    {
                        trans.Start("Updating Parameter");
                    }
                    switch (param.StorageType)
                    {
                        case StorageType.Double:
                            // An empty or null value stores 0 for numeric parameters. String
                            // parameters receive the value unchanged.
                            if (string.IsNullOrEmpty(ParameterValue))
                            {
                                param.Set(0.0);
                                if (newTransaction)
                                {
                                    trans.Commit();
                                    trans.Dispose();
                                }
                                return true;
                            }
                            // Conversion uses the current culture, so "1,5" and "1.5" parse
                            // differently by locale. A value that does not parse throws
                            // FormatException and lands in the catch. The number is set in Revit
                            // internal units.
                            param.Set(Convert.ToDouble(ParameterValue));
                            if (newTransaction)
                            {
                                trans.Commit();
                                trans.Dispose();
                            }
                            return true;
                        case StorageType.Integer:
                            if (string.IsNullOrEmpty(ParameterValue))
                            {
                                param.Set(0);
                                if (newTransaction)
                                {
                                    trans.Commit();
                                    trans.Dispose();
                                }
                                return true;
                            }
                            // Values outside the Int32 range or with a fraction throw and land in
                            // the catch.
                            param.Set(Convert.ToInt32(ParameterValue));
                            if (newTransaction)
                            {
                                trans.Commit();
                                trans.Dispose();
                            }
                            return true;
                        case StorageType.String:
                            param.Set(ParameterValue);
                            if (newTransaction)
                            {
                                trans.Commit();
                                trans.Dispose();
                            }
                            return true;
                        default:
                            param.Set(ParameterValue);
                            if (newTransaction)
                            {
                                trans.Commit();
                                trans.Dispose();
                            }
                            return true;
                    }
                }
            }
            catch (Exception e)
            {
                ISExceptionHandling.ManageException(e, MethodBase.GetCurrentMethod().Name, e.Message);
                // The transaction started here is rolled back, so the document is not left in it.
                if (trans != null && trans.GetStatus() == TransactionStatus.Started)
                {
                    trans.RollBack();
                    trans.Dispose();
                }
            }

            // Reached when the element has no parameter with this name, or after an exception.
            return false;
        }

        /// <summary>
        /// Create the Parameter and Bind it to the given category
        /// </summary>
        /// <param name="ParameterName">The name of the parameter</param>
        /// <param name="category">The Category reference</param>
        /// <param name="doc">The current open document</param>
        /// <param name="Uiapp">the Revit application</param>
        /// <returns>Whether the bind succeeded or not.</returns>
        public static bool RefreshParameters(String ParameterName, UIDocument doc, UIApplication Uiapp, Category category, bool newTransaction)
        {
            try
            {
                DefinitionFile myDefinitionFile = GetOrCreateSharedParamsFile(Uiapp.Application);
                BindSharedParamResult res = SharedParamBinder.BindSharedParam(Uiapp, doc, myDefinitionFile, category, ParameterName, "ICON", true, false, newTransaction);

                // eSuccessfullyBound and eCannotBindToThisCategory show no message.
                switch (res)
                {
                    case BindSharedParamResult.eAlreadyBound:
                        MessageBox.Show("Parameter " + ParameterName + " already bound", "Result");
                        break;
                    case BindSharedParamResult.eFailed:
                        MessageBox.Show("Failed to bind parameter " + ParameterName, "Result");
                        break;
                    case BindSharedParamResult.eWrongBindingType:
                        MessageBox.Show("Wrong Binding Type Type for " + ParameterName, "Result");
                        break;
                    case BindSharedParamResult.eWrongParamType:
                        MessageBox.Show("Wrong parameter Type for " + ParameterName, "Result");
                        break;
                }
            }
            catch (Exception err)
            {
                ISExceptionHandling.ManageException(err, MethodBase.GetCurrentMethod().Name, err.Message);
                return false;
            }

            // The return value reports only whether an exception escaped; a failed bind still
            // returns true after its message.
            return true;
        }

        /// <summary>
        /// Bind a Shared Parameter to a category
        /// </summary>
        /// <param name="Uiapp">the Revit application</param>
        /// <param name="doc">The current open document</param>
        /// <param name="myDefinitionFile">The current open document's shared parameter file</param>
        /// <param name="category">The Category reference</param>
        /// <param name="paramName">The parameter name to bind</param>
        /// <param name="grpName">The parameter group name</param>
        /// <param name="visible">Whether the parameter is visible or not</param>
        /// <param name="instanceBinding">Whether is an instance binding or not</param>
        /// <returns>Whether the bind succeeded or not.</returns>
        private static BindSharedParamResult BindSharedParam(UIApplication Uiapp, UIDocument doc, DefinitionFile myDefinitionFile, Category category, string paramName, string grpName, bool visible, bool instanceBinding, bool newTransaction)
        {
            Transaction trans = null;
            try
            {
                // Starts empty and gathers the categories the new binding will cover.
                CategorySet catSet = Uiapp.Application.Create.NewCategorySet();

                // Check if ParameterName parameter is already bound.
                DefinitionBindingMapIterator ite = doc.Document.ParameterBindings.ForwardIterator();
                while (ite.MoveNext())
                {
                    Definition def = ite.Key;
                    ElementBinding eleBinding = (ElementBinding)ite.Current;

                    // Names match ignoring case under the current culture, so "iconfamilyversion"
                    // finds an existing "ICONFamilyVersion" binding.
                    if (paramName.Equals(def.Name, StringComparison.CurrentCultureIgnoreCase))
                    {
                        //check if category of current is already added
                        if (eleBinding.Categories.Contains(category))
                        {
                            if (instanceBinding && eleBinding.GetType() != typeof(InstanceBinding))
                            {
                                return BindSharedParamResult.eWrongBindingType;
                            }

                            if (!instanceBinding && eleBinding.GetType() != typeof(TypeBinding))
                            {
                                return BindSharedParamResult.eWrongBindingType;
                            }

                            // The category is already covered, so nothing is written and no
                            // transaction is started.
                            return BindSharedParamResult.eAlreadyBound;
                        }
                        else
                        {
                            // The name is already bound, but not to this category. The existing
                            // categories are copied into catSet so the replacement binding keeps
                            // them. For example, a binding to Walls plus a request for Doors
                            // becomes {Walls, Doors}.
                            foreach (Category c2 in eleBinding.Categories) { catSet.Insert(c2); }
                            
                        }
                    }
                }

                {
                    catSet.Insert(category);


                    //Create the Parameter
                    Definition def = GetOrCreateSharedParamDefinition(GetOrCreateSharedParamsGroup(myDefinitionFile, grpName),
                            SpecTypeId.String.Text, paramName, visible);


                    // Bind the Parameter
                    Binding binding = null;
                    // instanceBinding false gives a type binding, so the value is held per family
                    // type rather than per placed element.
                    if (instanceBinding) { binding = Uiapp.Application.Create.NewInstanceBinding(catSet); } else { binding = Uiapp.Application.Create.NewTypeBinding(catSet); }

                    // The Transaction object is created even when the caller owns the transaction.
                    // It is only started when newTransaction is true.
                    trans = new Transaction(doc.Document);
                    if (newTransaction)
                    {
                        trans.Start("Insert Binding");
                    }

                    // get the BindingMap of current document.
                    if (doc.Document.ParameterBindings.Insert(def, binding))
                    {
                        if (newTransaction)
                        {
                            trans.Commit();
                            trans.Dispose();
                        }
                        return BindSharedParamResult.eSuccessfullyBound;
                    }
                    else
                    {
                        // Insert returns false when the definition is already in the binding map.
                        // ReInsert then replaces the old binding with the one built from the
                        // merged category set.
                        if (doc.Document.ParameterBindings.ReInsert(def, binding))
                        {
                            if (newTransaction)
                            {
                                trans.Commit();
                                trans.Dispose();
                            }
                            return BindSharedParamResult.eSuccessfullyBound;
                        }
                        else
                        {
                            // The transaction is still committed and disposed here, so a failed
                            // insert does not leave it open.
                            if (newTransaction)
                            {
                                trans.Commit();
                                trans.Dispose();
                            }
                            return BindSharedParamResult.eFailed;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ISExceptionHandling.ManageException(e, "SharedParamBinder.BindSharedParam", e.Message);
                if (trans != null && trans.GetStatus() == TransactionStatus.Started)
                {
                    trans.RollBack();
                    trans.Dispose();
                }
                return BindSharedParamResult.eFailed;
            }
        }

        /// <summary>
        /// Create a parameter in session with the ICONParameters Shared parameter file
        /// </summary>
        /// <param name="ParameterName">The name of the parameter</param>
        /// <param name="doc">The Revit Document</param>
        /// <param name="Uiapp">the Revit application</param>
        /// <returns>Whether the parameter creation in session succeeded or not.</returns>
        public static bool CreateParameter(String ParameterName, Document doc, UIApplication Uiapp)
        {
            Autodesk.Revit.ApplicationServices.Application app = Uiapp.Application;
            doc = Uiapp.ActiveUIDocument.Document;

            // Only the definition is written to the shared parameter file. Nothing is bound and
            // the document is not changed, so no transaction is needed.
            try
            {
                //Create the parameter; the helpers log their own errors and return null
                if (GetOrCreateSharedParamDefinition(GetOrCreateSharedParamsGroup(GetOrCreateSharedParamsFile(app), "ICON"),
                SpecTypeId.String.Text, ParameterName, true) == null)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The Shared Definition Parameter File for the CalteVel plugin.
        /// </summary>
        /// <param name="app">The Revit application</param>
        /// <returns>The current definition file</returns>
        public static DefinitionFile GetOrCreateSharedParamsFile(Autodesk.Revit.ApplicationServices.Application app)
        {
            string fileName = string.Empty;

            try
            {
                fileName = app.SharedParametersFilename;

                // Any shared parameter file other than ICONParameters.txt is replaced for the
                // whole session. This also happens when no file is set or the file cannot be
                // opened.
                if (fileName == string.Empty || app.OpenSharedParameterFile() == null || !fileName.Contains("ICONParameters.txt"))
                {
                    // set the ParameterFilename of the current document as dummy txt file
                    fileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ICONParameters.txt");
                    app.SharedParametersFilename = fileName;

                    // OpenSharedParameterFile returns null when the file is missing or unreadable.
                    // An empty file is then created and opened.
                    if (app.OpenSharedParameterFile() == null)
                    {
                        new StreamWriter(fileName).Close();
                        app.SharedParametersFilename = fileName;
                        return app.OpenSharedParameterFile();
                    }
                    else
                    {
                        return app.OpenSharedParameterFile();
                    }
                }
                else
                {
                    //Return the Definition File
                    return app.OpenSharedParameterFile();
                }
            }
            catch (Exception e)
            {
                ISExceptionHandling.ManageException(e, "SharedParamBinder.GetOrCreateSharedParamsFile", e.Message);
                // A null file makes GetOrCreateSharedParamsGroup and
                // GetOrCreateSharedParamDefinition catch their own exceptions and return null in
                // turn.
                return null;
            }
        }

        /// <summary>
        /// Get or create the group from the Definition File
        /// </summary>
        /// <param name="defFile">The current open document's shared parameter file</param>
        /// <param name="grpName">The name of the group</param>
        /// <returns>The definition group</returns>
        public static DefinitionGroup GetOrCreateSharedParamsGroup(DefinitionFile defFile, string grpName)
        {
            try
            {
                //Find the related group
                DefinitionGroup defGrp = defFile.Groups[grpName];
                //If the group doesn't exist, create it
                if (defGrp == null) { defGrp = defFile.Groups.Create(grpName); }
                return defGrp;
            }
            catch (Exception e)
            {
                ISExceptionHandling.ManageException(e, "SharedParamBinder.GetOrCreateSharedParamsGroup", e.Message);
                return null;
            }
        }


        /// <summary>
        /// Get or create the definition
        /// </summary>
        /// <param name="defGrp">The Group Reference</param>
        /// <param name="parType">The type of the parameter to create</param>
        /// <param name="parName">The name of the parameter to create</param>
        /// <param name="visible">Whether the parameter will be visible or not</param>
        /// <returns>The definition of the shared parameter</returns>
        public static Definition GetOrCreateSharedParamDefinition(DefinitionGroup defGrp, ForgeTypeId parType, string parName, bool visible)
        {
            try
            {
                //Find the related definition
                Definition def = defGrp.Definitions[parName];
                //if the definition doesn't exist, create it
                if (def == null)
                {
                    // Type and visibility apply only to a newly created definition. A definition
                    // already in the group with this name is returned as it stands, whatever its
                    // type or visibility.
                    ExternalDefinitionCreationOptions edco = new ExternalDefinitionCreationOptions(parName, parType);
                    edco.Visible = visible;
                    def = defGrp.Definitions.Create(edco);
                }
                return def;
            }
            catch (Exception e)
            {
                ISExceptionHandling.ManageException(e, "SharedParamBinder.GetOrCreateSharedParamDefinition", e.Message);
                return null;
            }
        }
    }
}
