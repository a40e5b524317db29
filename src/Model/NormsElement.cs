/*
 * Holds the cost-estimate data attached to one model element and keeps it in Revit extensible
 * storage: norms, user parameters, string parameters, per-layer data, an estimate number, a colour
 * value and state flags. Writing always uses the current schema version. Reading uses the schema
 * version found for the stored entity, and fields that later versions added are read only when
 * that version is above 3, 7 or 9. UpdateNormsValues recalculates every norm and resource that has
 * a formula. CalculateFormula replaces each {name} token with a value taken from user parameters,
 * element parameters or a sum over sub-components, and CalculateValue then evaluates the text with
 * NCalc. UpdateUserParam marks a parameter changed, recalculates, then saves this element and each
 * nested ancestor in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Plumbing;
using NCalc;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.RevitExtensions;

namespace Valbevel.RalraVia.Model
{
    /// <summary>
    /// Estimate payload for a single element, identified by ParentElementId; it is rebuilt from or
    /// written back to an Entity on that element.
    /// </summary>
    public class NormsElement : IEntityElement
    {
        /// <summary>
        /// Passed to Document.GetElement(string), so it holds the element's UniqueId rather than a
        /// numeric ElementId.
        /// </summary>
        public string ParentElementId { get; set; } = string.Empty;
        public IList<NormsElementLayer> Layers { get; set; }
        /// <summary>
        /// Norms with LayerId below zero belong to the element itself; the others refer to an entry
        /// in Layers by LayerId.
        /// </summary>
        public IList<NormModel> Norms { get; set; }
        public IList<NormsParameter> Params { get; set; }
        public IList<NormsStringParameter> StringParams { get; set; }
        public string EstimateNo { get; set; } = string.Empty;
        /// <summary>
        /// Zero means no colour is set, as HasColors shows.
        /// </summary>
        public int Colors { get; set; }

        /// <summary>
        /// GUID of the current schema version for this type; a version of -1 selects the current
        /// one.
        /// </summary>
        public Guid SchemaGuid => NormsSchemaRepository.GetSchemaGuid(this.GetType(), -1);

        public bool IsUpdated { get; set; }
        /// <summary>
        /// Set by UpdateNormsValues when an exported element gets a new value or an error, and
        /// cleared whenever IsExported is set to true.
        /// </summary>
        public bool IsChanged { get; set; }
        public bool IsNewlyAdded { get; set; }

        private bool _isExported;
        public bool IsExported
        {
            get => _isExported;
            set
            {
                _isExported = value;
                // Marking an element exported resets IsChanged, so only recalculations that happen
                // after export flag it again.
                if (_isExported)
                    IsChanged = false;
            }
        }

        /// <summary>
        /// True only when Norms holds exactly one norm and that norm is the ignored-element marker;
        /// every other case yields false.
        /// </summary>
        public bool IsIgnored => Norms != null && Norms.Count == 1 ? Norms[0].IsIgnoredElement : false;
        public bool HasNorms => Norms != null && Norms.Count > 0;
        public bool HasLayers => Layers != null && Layers.Count > 0;
        /// <summary>
        /// Element-level Params are checked first; if there are none, any layer reporting its own
        /// user parameters also counts.
        /// </summary>
        public bool HasUserParams => Params != null && Params.Count > 0 ? true : HasLayers ? Layers.Any(l => l.HaveUserParams) : false;
        public bool HasStringParams => StringParams != null && StringParams.Count > 0;
        public bool HasEstimateNo => !(string.IsNullOrWhiteSpace(EstimateNo));
        public bool HasColors => Colors != 0;
        public bool HasSpecNorms =>  Norms != null && Norms.Any(n => n.IsSpecNorm || n.HasResources && n.Resources.Any(r => r.IsSpecResource));
        /// <summary>
        /// Spec norms and spec resources are counted as invalid only when they carry a non-empty
        /// ErrorInfo.
        /// </summary>
        public bool HasInvalidSpecNorms =>  Norms != null && Norms.Any(n => (n.IsSpecNorm && !String.IsNullOrEmpty(n.ErrorInfo)) || (n.HasResources && n.Resources.Any(r => r.IsSpecResource && !String.IsNullOrEmpty(r.ErrorInfo))));
        /// <summary>
        /// True for an element that is not newly added and has neither norms nor colours, or for
        /// any element whose norms are invalid or whose parameters changed outside formulas.
        /// </summary>
        public bool NeedToResetNorms => !(IsNewlyAdded || HasNorms || HasColors) || HaveInvalidNorms || HaveChangedParams;
        public bool HaveInvalidNorms => HasNorms ? Norms.Any(nrm => !nrm.IsValidValue) : false;
        /// <summary>
        /// Answers whether some changed element-level parameter is not used in any norm formula;
        /// IsUpdated short-circuits to true.
        /// </summary>
        public bool HaveChangedParams
        {
            get
            {
                if (IsUpdated)
                    return true;
                if (HasUserParams && Params != null)
                {
                    // Only element-level Params are collected, even though formula tokens may
                    // resolve to layer parameters below.
                    List<string> changedParamNames = Params.Where(p => p.IsChanged).Select(p => p.Name).ToList();
                    if (!changedParamNames.Any())
                        return false;
                    // Each changed name that some norm formula resolves to is struck off. Example:
                    // changed {A, B} with the single formula "{A}*2" leaves B, so the result is
                    // true.
                    foreach (NormModel norm in Norms)
                    {
                        foreach (string param in FindParamsInFormula(norm.Formula))
                        {
                            // Strips the braces from a token and splits its alternatives:
                            // "{Len|L}" gives ["Len", "L"].
                            string[] altParams = param.Remove(param.Length - 1).Remove(0,1).Split('|');
                            foreach (string pname in altParams)
                            {
                                NormsParameter p = FindUserParameter(pname, norm.LayerId);
                                if (p != null)
                                {
                                    int idx = changedParamNames.FindIndex(pn => pn == p.Name);
                                    if (idx >= 0)
                                        changedParamNames.Remove(p.Name);
                                }
                            }
                        }
                    }
                    return changedParamNames.Any();
                }
                return false;
            }
        }
                
        /// <summary>
        /// isAdded marks an element that was just assigned norms, which stops NeedToResetNorms from
        /// firing on an element that is otherwise empty.
        /// </summary>
        public NormsElement(bool isAdded = false)
        {
            IsNewlyAdded = isAdded;
        }

        /// <summary>
        /// Throws when the entity is null, its schema GUID maps to no known version, or that schema
        /// cannot be obtained.
        /// </summary>
        public NormsElement(Entity entity)
        {
            if(!UpdateFromExtensibleStorage(entity))
                throw new Exception("Attempt to create NormsElement from invalid entity");
        }     
        
        /// <summary>
        /// Does nothing if the element is already ignored. Otherwise the ignored-element marker
        /// norm takes the place of the element-level norms.
        /// </summary>
        public void SetAsIgnoredElement()
        {
            if (IsIgnored)
                return;

            // With layers present, layer norms are kept and only element-level norms (LayerId < 0)
            // are dropped. Afterwards IsIgnored is true only if no layer norms were left, because
            // it requires a single norm.
            if (HasNorms && HasLayers)
            {
                var norms = Norms.Where(n => n.LayerId < 0);
                if (norms.Count() > 0)
                    Norms = Norms.Except(norms).ToList();
                Norms.Add(NormModel.CreateIgnoredElementNorm());
            }
            else
                Norms = new List<NormModel>() { NormModel.CreateIgnoredElementNorm() };
        }

        /// <summary>
        /// A null Norms stays null; layers, user parameters and flags are left untouched.
        /// </summary>
        public void RemoveNorms()
        {
            if (HasNorms)  Norms = new List<NormModel>();
            EstimateNo = string.Empty;
            Colors = 0;
        }

        /// <summary>
        /// Returns null when the current schema cannot be obtained; otherwise it returns a new
        /// entity filled by UpdateExtensibleStorage.
        /// </summary>
        public Entity CreateExtensibleStorage()
        {
            Schema schema = GetOrCreateSchema();
            if (schema == null)
                return null;
            Entity entity = new Entity(schema);
            UpdateExtensibleStorage(entity);
            return entity;
        }

        /// <summary>
        /// Writes every property into the given entity using the current schema. A null collection
        /// leaves its field unset on the entity. Each norm, parameter and layer is serialised
        /// through its own CreateExtensibleStorage.
        /// </summary>
        public void UpdateExtensibleStorage(Entity entity)
        {
            Schema schema = GetOrCreateSchema();
            if (schema == null)
                return;

            Field field = schema.GetField("ParentElementId");
            entity.Set(field, ParentElementId);
            
            NormModel.GetOrCreateSchema();
            if (Norms != null)
            {
                Field fieldNorms = schema.GetField("Norms");
                entity.Set<IList<Entity>>(fieldNorms, Norms.Select(e => e.CreateExtensibleStorage()).ToList());
            }

            NormsParameter.GetOrCreateSchema();
            if (Params != null)
            {
                Field fieldParams = schema.GetField("Params");
                entity.Set<IList<Entity>>(fieldParams, Params.Select(e => e.CreateExtensibleStorage()).ToList());
            }

            NormsStringParameter.GetOrCreateSchema();
            if (StringParams != null)
            {
                Field fieldStringParams = schema.GetField("StringParams");
                entity.Set<IList<Entity>>(fieldStringParams, StringParams.Select(e => e.CreateExtensibleStorage()).ToList());
            }

            NormsElementLayer.GetOrCreateSchema();
            if (Layers != null)
            {
                Field fieldLayers = schema.GetField("Layers");
                entity.Set<IList<Entity>>(fieldLayers, Layers.Select(e => e.CreateExtensibleStorage()).ToList());
            }

            // EstimateNo and Colors exist only in schemas newer than versions 7 and 9, so the
            // current version must be above 9 for these fields to be found.
            field = schema.GetField("EstimateNo");
            entity.Set(field, EstimateNo);
            field = schema.GetField("Colors");
            entity.Set(field, Colors);
            field = schema.GetField("IsExported");
            entity.Set(field, IsExported);
            field = schema.GetField("IsChanged");
            entity.Set(field, IsChanged);
            field = schema.GetField("IsUpdated");
            entity.Set(field, IsUpdated);
            field = schema.GetField("IsNewlyAdded");
            entity.Set(field, IsNewlyAdded);
        }
         
        /// <summary>
        /// Returns false instead of throwing for a null entity or an unknown schema, which lets the
        /// Entity constructor report the failure.
        /// </summary>
        public bool UpdateFromExtensibleStorage(Entity entity)
        {
            if (entity == null)
                return false;

            // The schema version is looked up from the entity's GUID, so older stored data is read
            // with the field layout of its own version.
            int version = NormsSchemaRepository.GetVersion(this.GetType(), entity.SchemaGUID);
            if (version < 0)
                return false;

            Schema schema = GetOrCreateSchema(version);
            if (schema == null)
                return false;

            ParentElementId = entity.Get<string>(schema.GetField("ParentElementId"));
            // Norms are sorted by their Number on load, whatever order they were stored in.
            Norms = entity.Get<IList<Entity>>(schema.GetField("Norms")).Select(e => new NormModel(e)).OrderBy(m => m.Number).ToList();
            Params = entity.Get<IList<Entity>>(schema.GetField("Params")).Select(e => new NormsParameter(e)).ToList();
            Layers = entity.Get<IList<Entity>>(schema.GetField("Layers")).Select(e => new NormsElementLayer(e)).ToList();
            // Assigned through the backing field so the IsExported setter does not clear
            // IsChanged; the stored IsChanged is read next.
            _isExported = entity.Get<bool>(schema.GetField("IsExported"));
            IsChanged = entity.Get<bool>(schema.GetField("IsChanged"));
            IsUpdated = entity.Get<bool>(schema.GetField("IsUpdated"));
            IsNewlyAdded = entity.Get<bool>(schema.GetField("IsNewlyAdded"));
            // Fields missing from older versions keep their defaults: StringParams stays null up
            // to version 3, EstimateNo stays empty up to 7, and Colors stays 0 up to 9.
            if (version > 3)
            {
                StringParams = entity.Get<IList<Entity>>(schema.GetField("StringParams")).Select(e => new NormsStringParameter(e)).ToList();
            }
            if (version > 7)
            {
                EstimateNo = entity.Get<string>(schema.GetField("EstimateNo"));
            }
            if (version > 9)
            {
                Colors = entity.Get<int>(schema.GetField("Colors"));
            }
            return true;
        }

        /// <summary>
        /// A negative version means the current one. An existing schema for that version is reused;
        /// otherwise one is built and registered by Finish.
        /// </summary>
        public static Schema GetOrCreateSchema(int version = -1)
        {
            if (version < 0)
            {
                version = NormsSchemaRepository.CurrentVersion;
            }

            Schema schema = NormsSchemaRepository.GetSchema(version);
            if (schema == null)
            {
                // Each version has its own GUID, so schemas with different field sets can exist
                // side by side in a document.
                SchemaBuilder schemaBuilder = new SchemaBuilder(NormsSchemaRepository.GetSchemaGuid(typeof(NormsElement), version));
                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                // Any add-in may read the data, but only the add-in with this vendor id may write
                // it.
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Vendor);
                schemaBuilder.SetVendorId("VALBEVEL");
                schemaBuilder.SetSchemaName("NormElement");

                schemaBuilder.AddSimpleField("ParentElementId", typeof(string)).SetDocumentation("Id элемента");
                var fieldNorms = schemaBuilder.AddArrayField("Norms", typeof(Entity));
                // Sub-schema GUIDs use the same version, so nested entities always match the field
                // layout of their parent.
                fieldNorms.SetSubSchemaGUID(NormsSchemaRepository.GetSchemaGuid(typeof(NormModel), version));
                fieldNorms.SetDocumentation("Сметные нормы");
                var fieldParams = schemaBuilder.AddArrayField("Params", typeof(Entity));
                fieldParams.SetSubSchemaGUID(NormsSchemaRepository.GetSchemaGuid(typeof(NormsParameter), version));
                fieldParams.SetDocumentation("Пользовательские параметры");
                var fieldLayers = schemaBuilder.AddArrayField("Layers", typeof(Entity));
                fieldLayers.SetSubSchemaGUID(NormsSchemaRepository.GetSchemaGuid(typeof(NormsElementLayer), version));
                fieldLayers.SetDocumentation("Слои");
                schemaBuilder.AddSimpleField("IsExported", typeof(Boolean)).SetDocumentation("Признак экспорта элемента в сметную программу");
                schemaBuilder.AddSimpleField("IsChanged", typeof(Boolean)).SetDocumentation("Признак изменнённой сметной нормы");
                schemaBuilder.AddSimpleField("IsUpdated", typeof(Boolean)).SetDocumentation("Признак того, что элемент был изменён в среде Revit");
                schemaBuilder.AddSimpleField("IsNewlyAdded", typeof(Boolean)).SetDocumentation("Признак добавленного элемента");
                // These version thresholds must stay in step with the ones in
                // UpdateFromExtensibleStorage, or reads will request fields that the schema does
                // not have.
                if (version > 3)
                {
                    var fieldStringParams = schemaBuilder.AddArrayField("StringParams", typeof(Entity));
                    fieldStringParams.SetSubSchemaGUID(NormsSchemaRepository.GetSchemaGuid(typeof(NormsStringParameter), version));
                    fieldStringParams.SetDocumentation("Пользовательские параметры (строковые)");
                }
                if (version > 7)
                {
                    schemaBuilder.AddSimpleField("EstimateNo", typeof(string)).SetDocumentation("Смета №");
                }
                if (version > 9)
                {
                    schemaBuilder.AddSimpleField("Colors", typeof(int)).SetDocumentation("Colors");
                }

                schema = schemaBuilder.Finish();
            }
            return schema;
        }

        /// <summary>
        /// Combines with XOR the hashes of the id, layers, norms and params, which Equals compares;
        /// the state flags take no part, as in CheckEquality.
        /// </summary>
        public override int GetHashCode()
        {
            return ParentElementId.GetHashCode() ^ ListsComparer.GetListElementsHashCode(Layers) ^
                ListsComparer.GetListElementsHashCode(Norms) ^ ListsComparer.GetListElementsHashCode(Params);
        }

        /// <summary>
        /// Equality requires the exact same runtime type before handing off to CheckEquality.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;
            if (obj == null)
                return false;
            if (GetType() != obj.GetType())
                return false;
            return CheckEquality(this, (NormsElement)obj);
        }

        /// <summary>
        /// Обновить значения сметных норм (перерасчёт значений)
        /// </summary>
        /// <param name="revitDoc"></param>
        /// <returns>Признак обновления значения хотя бы одной сметной нормы</returns>
        public bool UpdateNormsValues(Document revitDoc)
        {
            // Spec norms take their value from SpecValue, and other norms are evaluated from their
            // formula. Values are compared after rounding to 8 decimals, so 2.000000001 against
            // 2.0 counts as unchanged and does not set the return flag.
            bool hasUpdates = false;
            // Ignored elements are never recalculated, since their only norm is the marker.
            if (Norms == null || Norms.Count == 0 || IsIgnored)
                return hasUpdates;

            foreach (var norm in Norms)
            {
                if (!string.IsNullOrWhiteSpace(norm.Formula))
                {
                    // Looked up by UniqueId for each norm that has a formula; the same element
                    // serves the norm and all of its resources.
                    Element element = revitDoc.GetElement(ParentElementId);
                    bool hasError = false;
                    string calcInfo = null;
                    if (norm.IsSpecNorm)
                    {
                        // A spec norm whose SpecValue is positive overwrites Value; a zero or
                        // negative SpecValue leaves Value as it was and records that the estimator
                        // must recalculate it.
                        if (Math.Round(norm.SpecValue, 8) != Math.Round(norm.Value, 8))
                        {
                            if (norm.SpecValue > 0)
                                norm.Value = norm.SpecValue;
                            else
                                norm.ErrorInfo = "Необходим перерасчёт сметчиком";
                            hasError = true;
                            hasUpdates = true;
                        }
                    }
                    else
                    {
                        // ErrorInfo is replaced with this pass's substitution messages. Range
                        // warnings from CalculateFormula stay in it but do not by themselves set
                        // hasError for a norm.
                        string formula = CalculateFormula(element, norm.Formula, norm.LayerId, norm.FormulaParams, out calcInfo);
                        norm.ErrorInfo = calcInfo;
                        double value = CalculateValue(formula, out calcInfo);
                        // Norms must come out strictly positive; a missing parameter yields an
                        // empty formula, which CalculateValue turns into 0 and so lands here.
                        if (value <= 0)
                        {
                            norm.ErrorInfo += string.IsNullOrEmpty(calcInfo) ? "\nНекорректные значения параметров в формуле \"" + norm.Formula + "\"!" : calcInfo;
                            hasError = true;
                        }
                        if (Math.Round(value, 8) != Math.Round(norm.Value, 8))
                        {
                            norm.Value = value;
                            hasError = true;
                            hasUpdates = true;
                        }
                    }

                    if (norm.HasResources)
                    {
                        foreach (var res in norm.Resources)
                        {
                            // Only resources flagged as needing a calculated value are processed;
                            // the others keep their FNorm.
                            if (!res.MustHaveCalculatedValue)
                                continue;
                            if (res.IsSpecResource)
                            {
                                if (Math.Round(res.SpecValue, 8) != Math.Round(res.FNorm, 8))
                                {
                                    if (res.SpecValue > 0)
                                        res.FNorm = res.SpecValue;
                                    else
                                        res.ErrorInfo = "Необходим перерасчёт сметчиком";
                                    hasError = true;
                                    hasUpdates = true;
                                }
                            }
                            else
                            {
                                // Resources are substituted with their parent norm's layer and
                                // formula-parameter ranges, not their own.
                                string formula = CalculateFormula(element, res.Formula, norm.LayerId, norm.FormulaParams, out calcInfo);
                                res.ErrorInfo = calcInfo;

                                // An empty resource formula is coerced to "-1", so it evaluates to
                                // -1 and is reported through the negative-value branch below.
                                if (String.IsNullOrEmpty(formula)) formula = "-1";
                                double value = CalculateValue(formula, out calcInfo);
                                // Unlike norms, resources accept zero; only a negative result or
                                // an evaluation error counts as an error.
                                if (value < 0 || !String.IsNullOrEmpty(calcInfo))
                                {
                                    res.ErrorInfo += calcInfo;
                                    hasError = true;
                                }
                                if (Math.Round(value, 8) != Math.Round(res.FNorm, 8))
                                {
                                    res.FNorm = value;
                                    hasError = true;
                                    hasUpdates = true;
                                }
                            }

                        }
                    }

                    // Any new value or any error on an exported element flags it as changed since
                    // export.
                    if (hasError && IsExported)
                        IsChanged = true;
                }
            }
            return hasUpdates;
        }

        /// <summary>
        /// layerId -1 looks the name up in element-level Params; otherwise only the matching
        /// layer's Params are searched. An unknown name returns silently, with nothing recalculated
        /// or saved.
        /// </summary>
        public void UpdateUserParam(string paramName, Document revitDoc, int layerId = -1, bool UpdateParentElement = true)
        {
            NormsParameter param = null;
            if (layerId < 0)
                param = Params.FirstOrDefault(p => p.Name == paramName);
            else
                param = Layers.FirstOrDefault(l => l.LayerId == layerId)?.Params?.FirstOrDefault(p => p.Name == paramName);
            if (param == null)
                return;
            param.IsChanged = true;
            UpdateNormsValues(revitDoc);
            // With UpdateParentElement false, values are recalculated only in memory and the
            // caller must persist them.
            if (!UpdateParentElement)
                return;
            // Starts its own transaction, so it must be called where a new transaction can be
            // opened on this document.
            using (Transaction transaction = new Transaction(revitDoc, "tUpdateUserProperty"))
            {
                transaction.Start();

                var element = revitDoc.GetElement(ParentElementId);
                Entity entity = CreateExtensibleStorage();
                element.SetEntity(entity);

                // Ancestors of a nested family instance are recalculated too, since their formulas
                // may sum values over sub-components.
                FamilyInstance fi = element as FamilyInstance;
                FamilyInstance superC = fi?.SuperComponent as FamilyInstance;
                // Walks up the SuperComponent chain; ancestors with no stored norm data are
                // skipped and the walk continues past them.
                while (superC != null)
                {
                    NormsElement ne = superC.GetNormsElement();
                    if (ne != null)
                    {
                        ne.UpdateNormsValues(revitDoc);
                        Entity en = ne.CreateExtensibleStorage();
                        superC.SetEntity(en);
                    }
                    superC = superC.SuperComponent as FamilyInstance;
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Returns null whenever element-level Params is null, even if the layer holds the name.
        /// </summary>
        public NormsParameter FindUserParameter(string paramName, int layerId = -1)
        {
            if (string.IsNullOrWhiteSpace(paramName) || Params == null)
                return null;
            if (layerId >= 0)
            {
                // The layer lookup ignores case under the current culture.
                NormsElementLayer layer = Layers.FirstOrDefault(l => l.LayerId == layerId);
                if (layer != null)
                {
                    var par = layer.Params.FirstOrDefault(p => p.Name.Equals(paramName, StringComparison.CurrentCultureIgnoreCase));
                    if (par != null)
                        return par;
                }
            }
            // The element-level fallback compares names exactly, including case. Example: "Len"
            // matches a layer parameter "LEN" but not an element-level one.
            return Params.FirstOrDefault(p => p.Name == paramName);
        }

        /// <summary>
        /// Lists every alternative name in every norm formula; resource formulas are not scanned
        /// and duplicates are kept.
        /// </summary>
        public List<string> GetAllParamNamesFromFormula()
        {
            List<string> paramNames = new List<string>();
            foreach (NormModel norm in Norms)
            {
                foreach (string param in FindParamsInFormula(norm.Formula))
                {
                    string[] altParams = param.Remove(param.Length - 1).Remove(0, 1).Split('|');
                    foreach (string pname in altParams) 
                        paramNames.Add(pname);
                }
            }
            return paramNames;
        }

        /// <summary>
        /// Проверить равенство наборов параметров
        /// </summary>
        /// <param name="first"></param>
        /// <param name="second"></param>
        /// <returns></returns>
        protected static bool CheckEquality(NormsElement first, NormsElement second)
        {
            // Compares id, layers, norms, params, string params and the estimate number (ignoring
            // case); the state flags and Colors take no part.
            if (first.ParentElementId != second.ParentElementId)
                return false;
            return ListsComparer.CheckListsEquality(first.Layers, second.Layers)
                && ListsComparer.CheckListsEquality(first.Norms, second.Norms)
                && ListsComparer.CheckListsEquality(first.Params, second.Params)
                && ListsComparer.CheckListsEquality(first.StringParams, second.StringParams)
                && String.Equals(first.EstimateNo, second.EstimateNo, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Produces an NCalc-ready string, or an empty string when a parameter cannot be resolved.
        /// errorInfo gathers messages, each starting with a newline.
        /// </summary>
        private string CalculateFormula(Element element, string formula, int layerId, 
            List<NormFormulaParameter> formulaParams, out string errorInfo)
        {
            // A blank formula yields an empty result together with an error message.
            if (string.IsNullOrWhiteSpace(formula))
            {
                errorInfo = "Пустая формула";
                return string.Empty;
            }
            string outFormula = formula;
            errorInfo = string.Empty;
            // Tokens are processed in order of appearance; a repeated token is replaced in full
            // the first time it is reached.
            List<string> parNamesList = FindParamsInFormula(formula);
            foreach (string param in parNamesList)
            {
                string strVal = string.Empty;
                // The token without its braces still contains any "|" alternatives, and that form
                // is what gets matched against formulaParams.
                string qualifiedParamName = param.Remove(param.Length - 1);
                qualifiedParamName = qualifiedParamName.Remove(0, 1);
                ParameterType paramType;
                double val;
                NormFormulaParameter paramForFormula;

                // User or element parameters are tried first; only if they fail is the sum over
                // sub-components used. Numbers are written with the invariant culture, so the
                // decimal separator is always a point.
                if (TryGetParameterValue(element, qualifiedParamName, layerId, out val, out paramType))
                    strVal = val.ToString(CultureInfo.InvariantCulture);
                else if (TryGetSummaryValueRecursive(element, qualifiedParamName, out val, out paramType))
                    strVal = val.ToString(CultureInfo.InvariantCulture);
                else
                {
                    // The first unresolved token stops substitution and empties the formula, so
                    // evaluation yields 0.
                    errorInfo += string.Format("\nНе найден параметр {0}!", qualifiedParamName);
                    outFormula = string.Empty;
                    break;
                }
                // An out-of-range value is only reported; it is still substituted into the
                // formula.
                paramForFormula = formulaParams.Find(f => f.Name == qualifiedParamName);
                if (paramForFormula != null)
                {
                    if (val < paramForFormula.MinValue || val > paramForFormula.MaxValue)
                        errorInfo += string.Format("\nЗначение параметра {0} выходит за границы диапазона {1}—{2}!", paramForFormula.Name, paramForFormula.MinValue, paramForFormula.MaxValue);
                }
                // Example: "{Length}*{Width|W}" with Length 2.5 and W 4 becomes "2.5*4".
                outFormula = outFormula.Replace(param, strVal);
            }

            return outFormula;
        }

        /// <summary>
        /// Returns each {...} token with its braces, in order: "{A}+{B|C}" gives ["{A}", "{B|C}"].
        /// The scan resumes after each closing brace, and an opening brace without one ends it.
        /// </summary>
        private List<string> FindParamsInFormula(string formulaString)
        {
            List<string> parNamesList = new List<string>();
            int startIndex = 0;
            //бежим по строке формулы
            while (true)
            {
                //получаем индекс первой открывающей скобки
                int iStartIndex = formulaString.IndexOf('{', startIndex);
                if (iStartIndex < 0)
                    break;
                //получаем индекс закрывающей скобки
                //и сдвигаем указатель на первый символ после второй скобки
                startIndex = formulaString.IndexOf('}', iStartIndex) + 1;
                if (startIndex == 0)
                    break;
                int endIndex = startIndex;
                //выбираем строку из параметров
                string s = formulaString.Substring(iStartIndex, endIndex - iStartIndex);
                parNamesList.Add(s);
            }
            return parNamesList;
        }

        /// <summary>
        /// Sub-components of a family instance, members of a group or of an assembly; any other
        /// element yields null.
        /// </summary>
        private ICollection<ElementId> GetSubComponentIds(Element rootElement)
        {
            if (rootElement is FamilyInstance)
            {
                return (rootElement as FamilyInstance).GetSubComponentIds();
            }
            else if (rootElement is Group)
            {
                return (rootElement as Group).GetMemberIds();
            }
            else if (rootElement is AssemblyInstance)
            {
                return (rootElement as AssemblyInstance).GetMemberIds();
            }
            return null;
        }

        /// <summary>
        /// Sums the named parameter over the direct members of the element. A member lacking a
        /// non-zero value is searched recursively only while no member has matched yet.
        /// </summary>
        private bool TryGetSummaryValueRecursive(Element rootElement, string paramName, out double val, out ParameterType parameterType)
        {
            val = 0;
            parameterType = ParameterType.Invalid;
            bool res = false;
            if (rootElement == null || string.IsNullOrWhiteSpace(paramName))
                return res;
            // A null or empty member list leaves val at 0 and returns false.
            ICollection<ElementId> ids = GetSubComponentIds(rootElement);
            if (ids != null && ids.Count > 0)
            {
                Document revitDoc = rootElement.Document;
                double valSum = 0;
                HashSet<ParameterType> paramTypes = new HashSet<ParameterType>();
                foreach (var id in ids)
                {
                    Element el = revitDoc.GetElement(id);
                    double value;
                    ParameterType paramType;
                    // Zero values do not count as matches and do not add to the sum.
                    if (el.TryGetParameterValueEx(paramName, -1, out value, out paramType) && value != 0)
                    {
                        if (!paramTypes.Contains(paramType))
                            paramTypes.Add(paramType);
                        valSum += value;
                        res = true;
                    }
                    else if (!res && TryGetSummaryValueRecursive(el, paramName, out value, out paramType))
                    {
                        if (!paramTypes.Contains(paramType))
                            paramTypes.Add(paramType);
                        valSum += value;
                        res = true;
                    }
                }
                // If the matched values have more than one parameter type, the method still
                // returns true but val stays 0. Example: members holding 2 and 3 of one type give
                // 5.
                if (res && paramTypes.Count == 1)
                    val = valSum;
            }
            return res;
        }
        
        /// <summary>
        /// Resolves a name that may list alternatives separated by "|". Each alternative is tried
        /// in turn, first as a user parameter, then as a parameter of the element.
        /// </summary>
        private bool TryGetParameterValue(Element element, string paramName, int layerId, out double val, out ParameterType parameterType)
        {
            bool res = false;
            val = 0;
            parameterType = ParameterType.Invalid;
            // Alternatives are tried left to right and the first one that resolves wins.
            string[] qualifiedNames = paramName.Split('|');
            int i = 0;
            while (!res && i < qualifiedNames.Length)
            {
                string pname = qualifiedNames[i++];
                // A user parameter found here is converted from its norm unit to the base unit,
                // and its type is taken from that unit string.
                NormsParameter userPar = FindUserParameter(pname, layerId);
                if (userPar != null)
                {
                    val = UnitTypeConverter.ConvertUserParameterToBase(userPar.Value, userPar.NormUnit);
                    parameterType = UnitTypeConverter.GetParameterTypeFromUnitString(userPar.NormUnit);
                    res = true;
                }

                // The element's own parameter is consulted only when no user parameter of that
                // name exists.
                if (!res)
                    res = element.TryGetParameterValue(pname, layerId, out val, out parameterType);
            }
            // A resolved zero is treated as not found. Because the loop already stopped, a zero
            // from an earlier alternative also hides any later alternative.
            if (res && val == 0)
                res = false;
            return res;
        }

        /// <summary>
        /// Returns 0 with no error for blank input, and 0 with an error message when NCalc throws.
        /// </summary>
        private double CalculateValue(string valueString, out string errorInfo)
        {
            double val = 0;
            errorInfo = string.Empty;
            if (string.IsNullOrWhiteSpace(valueString))
                return val;
            try
            {
                // IgnoreCase lets function names in formulas be written in any case.
                Expression expression = new Expression(valueString, EvaluateOptions.IgnoreCase);
                expression.EvaluateFunction += NCalcExtensionFunctions;
                val = Convert.ToDouble(expression.Evaluate(), CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                // The exception text goes only to the log; the caller receives a generic message.
                Logger.Error("NormsElement.CalculateValue", e.Message);
                errorInfo += string.Format("\nОшибка при вычислении формулы!");
            }
            return val;
        }

        /// <summary>
        /// Supplies IIF(condition, a, b) to NCalc. Both branches are evaluated before one is
        /// chosen, so an error in either one fails the formula.
        /// </summary>
        private static void NCalcExtensionFunctions(string name, FunctionArgs functionArgs)
        {
            // IIF(, , )
            if (name.ToUpper().Trim() == "IIF" && functionArgs.Parameters.Length == 3)
            {
                // A condition that is not a boolean leaves the Result unset.
                if (functionArgs.Parameters[0].Evaluate() is bool condition)
                {
                    var result1 = functionArgs.Parameters[1].Evaluate();
                    var result2 = functionArgs.Parameters[2].Evaluate();
                    functionArgs.Result = condition ? result1 : result2;
                }
            }
        }
    }
}
