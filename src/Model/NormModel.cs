/*
 * Holds one estimate rate assigned to a building element and maps it to and from Revit extensible
 * storage. The rate carries its code, names, unit, formulas, quantity, price, corrections,
 * resources, formula-parameter limits, costs and its place in the estimate structure. Writing
 * always uses the current schema version and nests child entities for resources, parameters,
 * corrections and costs. Reading looks up the stored entity's version and reads only the fields
 * that version defines, so older stored rates still load. GetOrCreateSchema adds fields as the
 * version number rises, and CorrectionString multiplies the correction factors of each cost
 * component into one summary.
 */
using Autodesk.Revit.DB.ExtensibleStorage;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valbevel.RalraVia.Model
{
    public class NormModel : IEntityElement
    {
        /// <summary>
        /// Marker name. A rate with an empty Code and exactly this Name counts as an element
        /// excluded from estimates; see IsIgnoredElement and CreateIgnoredElementNorm.
        /// </summary>
        private static readonly string _ignoredElementString = "Элемент исключен из сметных расчетов";


        public int Number { get; set; }

        public double Value { get; set; }

        /// <summary>
        /// Recomputed from Corrections on every read; it is not stored.
        /// </summary>
        public string CorrectionString => GetCorrectionString ();

        public double Price { get; set; }

        public string Code { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public int LayerId { get; set; } = -1;

        public string NormType { get; set; } = string.Empty;

        public string NormUnit { get; set; } = string.Empty;

        public string Formula { get; set; } = string.Empty;

        public string FormulaNrm { get; set; } = string.Empty;

        public List<NormCorrection> Corrections { get; set; } = new List<NormCorrection>();

        public CostInfo Costs { get; set; } = new CostInfo();

        public string SectionId { get; set; } = string.Empty;

        public string SectionNum { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to -1 and is neither written to storage nor part of equality.
        /// </summary>
        public double SpecValue { get; set; } = -1;

        /// <summary>
        /// True when Formula contains the '¦' character; a null Formula gives false instead of
        /// throwing.
        /// </summary>
        public bool IsSpecNorm => Formula?.Contains ("¦") ?? false;

        /// <summary>
        /// True when ErrorInfo is null or empty.
        /// </summary>
        public bool IsValidValue => string.IsNullOrEmpty (ErrorInfo);

        public bool IsIgnoredElement => string.IsNullOrEmpty (Code) && string.Equals (Name, _ignoredElementString);

        public string ErrorInfo { get; set; } = string.Empty;

        public List<NormResource> Resources { get; set; } = new List<NormResource> ();

        public List<NormFormulaParameter> FormulaParams { get; set; } = new List<NormFormulaParameter> ();

        public Guid SchemaGuid => NormsSchemaRepository.GetSchemaGuid (GetType ());

        public bool HasCorrection => Corrections != null && Corrections.Count > 0;

        public bool HasResources => Resources != null && Resources.Count > 0;


        public NormModel () { }

        /// <summary>
        /// Throws when the entity is null or invalid, its version is unknown, or a nested child
        /// entity fails its own constructor.
        /// </summary>
        public NormModel (Entity entity)
        {
            if ( !UpdateFromExtensibleStorage (entity) )
            {
                throw new Exception ("Attempt to create NormModel from invalid entity");
            }
        }

        /// <summary>
        /// Code stays empty, so IsIgnoredElement is true for the result.
        /// </summary>
        public static NormModel CreateIgnoredElementNorm ()
        {
            return new NormModel ()
            {
                Number = 1,
                Name = _ignoredElementString
            };
        }

        /// <summary>
        /// Always writes with the current schema version and returns null when that schema cannot
        /// be obtained. Child lists become arrays of child entities, and Costs becomes a single
        /// sub-entity.
        /// </summary>
        public Entity CreateExtensibleStorage ()
        {
            Schema schema = GetOrCreateSchema ();

            if ( schema == null )
            {
                return null;
            }

            Entity entity = new Entity (schema);

            Field codeField = schema.GetField ("Code");
            entity.Set (codeField, Code);

            Field nameField = schema.GetField ("Name");
            entity.Set (nameField, Name);

            Field numberField = schema.GetField ("Number");
            entity.Set (numberField, Number);

            Field layerIdField = schema.GetField ("LayerId");
            entity.Set (layerIdField, LayerId);

            Field builderTypeField = schema.GetField ("NormType");
            entity.Set (builderTypeField, NormType);

            Field normUnitField = schema.GetField ("NormUnit");
            entity.Set (normUnitField, NormUnit);

            Field formulaField = schema.GetField ("Formula");
            entity.Set (formulaField, Formula);

            Field formulaNrmField = schema.GetField ("FormulaNrm");
            entity.Set (formulaNrmField, FormulaNrm);

            Field valueField = schema.GetField ("Value");
            entity.SetCustomDouble (valueField, Value);

            Field priceField = schema.GetField ("Price");
            entity.SetCustomDouble (priceField, Price);

            Field sectionIdField = schema.GetField ("SectionId");
            entity.Set (sectionIdField, SectionId);

            Field sectionNumField = schema.GetField ("SectionNum");
            entity.Set (sectionNumField, SectionNum);

            Field errorInfoField = schema.GetField ("ErrorInfo");
            entity.Set (errorInfoField, ErrorInfo);

            // Runs before the null check, so the resource schema is obtained or built even when
            // Resources is null or empty. The same holds for the parameter, correction and cost
            // schemas below.
            NormResource.GetOrCreateSchema ();

            // When Resources is null the array field is left unset.
            if ( Resources != null )
            {
                Field resourcesField = schema.GetField ("Resources");
                entity.Set<IList<Entity>> (resourcesField, Resources.Select ((e) =>
                {
                    return e.CreateExtensibleStorage ();
                }).ToList ());
            }

            NormFormulaParameter.GetOrCreateSchema ();

            if ( FormulaParams != null )
            {
                Field formulaParamsField = schema.GetField ("FormulaParams");
                entity.Set<IList<Entity>> (formulaParamsField, FormulaParams.Select ((e) =>
                {
                    return e.CreateExtensibleStorage ();
                }).ToList ());
            }

            NormCorrection.GetOrCreateSchema ();

            if ( Corrections != null )
            {
                Field correctionsField = schema.GetField ("Corrections");
                entity.Set<IList<Entity>> (correctionsField, Corrections.Select ((e) =>
                {
                    return e.CreateExtensibleStorage ();
                }).ToList ());
            }

            CostInfo.GetOrCreateSchema ();

            // When Costs is null the sub-entity field is left unset.
            if ( Costs != null )
            {
                Field costsField = schema.GetField ("Costs");
                entity.Set (costsField, Costs.CreateExtensibleStorage ());
            }

            return entity;
        }

        /// <summary>
        /// Returns false instead of throwing for a null, invalid or unknown-version entity. Fields
        /// a version lacks are not touched, so they keep their current values. Example: a version 2
        /// entity leaves Price, Costs, SectionId and SectionNum as they were, which on a new
        /// instance means 0, an empty CostInfo and two empty strings. These version checks must
        /// mirror those in GetOrCreateSchema.
        /// </summary>
        public bool UpdateFromExtensibleStorage (Entity entity)
        {
            if ( entity == null || !entity.IsValid () )
            {
                return false;
            }

            int version = NormsSchemaRepository.GetVersion (GetType (), entity.SchemaGUID);

            if ( version < 0 )
            {
                return false;
            }

            Schema schema = GetOrCreateSchema (version);

            if ( schema == null )
            {
                return false;
            }

            Code = entity.Get<string> (schema.GetField ("Code"));
            Name = entity.Get<string> (schema.GetField ("Name"));
            Number = entity.Get<int> (schema.GetField ("Number"));
            LayerId = entity.Get<int> (schema.GetField ("LayerId"));
            NormType = entity.Get<string> (schema.GetField ("NormType"));
            NormUnit = entity.Get<string> (schema.GetField ("NormUnit"));
            Formula = entity.Get<string> (schema.GetField ("Formula"));
            FormulaNrm = entity.Get<string> (schema.GetField ("FormulaNrm"));
            Value = entity.GetCustomDouble (schema.GetField ("Value"));
            ErrorInfo = entity.Get<string> (schema.GetField ("ErrorInfo"));

            // Each stored child becomes an object through its constructor, so one invalid child
            // entity throws out of this method.
            Resources = entity
                .Get<IList<Entity>> (schema.GetField ("Resources"))
                .Select ((e) =>
                {
                    return new NormResource (e);
                }).ToList ();

            FormulaParams = entity
                .Get<IList<Entity>> (schema.GetField ("FormulaParams"))
                .Select ((e) =>
                {
                    return new NormFormulaParameter (e);
                }).ToList ();

            // Version 1 stored a single correction factor. A value of 0.0 or 1.0 means no
            // correction and leaves Corrections unchanged. Example: 1.15 becomes a list holding
            // one NormCorrection(1.15).
            if ( version == 1 )
            {
                double correction = entity.GetCustomDouble (schema.GetField ("Correction"));

                if ( correction != 0.0 && correction != 1.0 )
                {
                    Corrections = new List<NormCorrection>
                    {
                        new NormCorrection(correction)
                    };
                }
            }
            else if ( version > 1 )
            {
                // From version 2 on, corrections are an array of sub-entities and replace the list
                // entirely.
                Corrections = entity
                    .Get<IList<Entity>> (schema.GetField ("Corrections"))
                    .Select ((e) =>
                    {
                        return new NormCorrection (e);
                    }).ToList ();
            }

            if ( version > 2 )
            {
                // Price exists from version 3 on.
                Price = entity.GetCustomDouble (schema.GetField ("Price"));
            }

            if ( version > 5 )
            {
                // Costs exists from version 6 on. A missing or invalid sub-entity leaves the
                // current Costs in place.
                Entity costsSubEntity = entity.Get<Entity> (schema.GetField ("Costs"));

                if ( costsSubEntity != null && costsSubEntity.IsValid () )
                {
                    Costs = new CostInfo (costsSubEntity);
                }
            }

            if ( version > 6 )
            {
                // SectionId exists from version 7 on, and SectionNum below from version 9 on.
                // Versions 4, 5 and 8 add no fields of this type's own; only their child schema
                // GUIDs differ.
                SectionId = entity.Get<string> (schema.GetField ("SectionId"));
            }

            if ( version > 8 )
            {
                SectionNum = entity.Get<string> (schema.GetField ("SectionNum"));
            }

            return true;
        }

        /// <summary>
        /// A negative version, the default, selects CurrentVersion. An existing registered schema
        /// is returned as is. Otherwise the fields for that version are built under its GUID.
        /// Example: version 2 gives the base fields plus the Corrections array, while version 9 and
        /// later also add Price, Costs, SectionId and SectionNum.
        /// </summary>
        public static Schema GetOrCreateSchema (int version = -1)
        {
            if ( version < 0 )
            {
                version = NormsSchemaRepository.CurrentVersion;
            }

            Schema schema = NormsSchemaRepository.GetSchema (typeof (NormModel), version);

            if ( schema == null )
            {
                SchemaBuilder builder = new SchemaBuilder (NormsSchemaRepository.GetSchemaGuid (typeof (NormModel), version));
                builder.SetReadAccessLevel (AccessLevel.Public);
                builder.SetWriteAccessLevel (AccessLevel.Vendor);
                // A vendor id is required because write access is set to Vendor.
                builder.SetVendorId ("VALBEVEL");
                builder.SetSchemaName ("Norm");

                builder.AddSimpleField ("Code", typeof (string))
                    .SetDocumentation ("Код расценки");

                builder.AddSimpleField ("Name", typeof (string))
                    .SetDocumentation ("Наименование сборника");

                builder.AddSimpleField ("Number", typeof (int))
                    .SetDocumentation ("Номер расценки");

                builder.AddSimpleField ("LayerId", typeof (int))
                    .SetDocumentation ("ID слоя");

                builder.AddSimpleField ("NormType", typeof (string))
                    .SetDocumentation ("Сборник");

                builder.AddSimpleField ("NormUnit", typeof (string))
                    .SetDocumentation ("Единица измерения");

                builder.AddSimpleField ("Formula", typeof (string))
                    .SetDocumentation ("Формула");

                builder.AddSimpleField ("FormulaNrm", typeof (string))
                    .SetDocumentation ("Исходная формула");

                FieldBuilder valueField = builder.AddSimpleField ("Value", typeof (double));
                valueField.SetCustomUnitType ();
                valueField.SetDocumentation ("Объём работ");

                builder.AddSimpleField ("ErrorInfo", typeof (string))
                    .SetDocumentation ("Информация об ошибке вычисления значения");

                FieldBuilder paramsField
                    = builder.AddArrayField ("FormulaParams", typeof (Entity));

                // Child arrays and the Costs field use the child schema GUID of the same version,
                // so a version N rate nests version N children.
                paramsField.SetSubSchemaGUID
                    (NormsSchemaRepository.GetSchemaGuid (typeof (NormFormulaParameter), version));
                paramsField.SetDocumentation ("Ограничение параметра формулы");

                FieldBuilder materialsField
                    = builder.AddArrayField ("Resources", typeof (Entity));

                materialsField.SetSubSchemaGUID
                    (NormsSchemaRepository.GetSchemaGuid (typeof (NormResource), version));
                materialsField.SetDocumentation ("Материалы");

                // Version 1 holds one Correction double, and later versions hold the Corrections
                // array instead, never both.
                if ( version == 1 )
                {
                    FieldBuilder correctionField = builder.AddSimpleField ("Correction", typeof (double));
                    correctionField.SetCustomUnitType ();
                    correctionField.SetDocumentation ("Коэффициент поправки");
                }
                else if ( version > 1 )
                {
                    FieldBuilder correctionsField
                        = builder.AddArrayField ("Corrections", typeof (Entity));

                    correctionsField.SetSubSchemaGUID
                        (NormsSchemaRepository.GetSchemaGuid (typeof (NormCorrection), version));
                    correctionsField.SetDocumentation ("Коэффициент поправки");
                }

                if ( version > 2 )
                {
                    FieldBuilder priceField = builder.AddSimpleField ("Price", typeof (double));
                    priceField.SetCustomUnitType ();
                    priceField.SetDocumentation ("Стоимость");
                }

                if ( version > 5 )
                {
                    FieldBuilder costsField
                        = builder.AddSimpleField ("Costs", typeof (Entity));

                    costsField.SetSubSchemaGUID
                        (NormsSchemaRepository.GetSchemaGuid (typeof (CostInfo), version));
                    costsField.SetDocumentation ("Стоимостная информация");
                }

                if ( version > 6 )
                {
                    builder.AddSimpleField ("SectionId", typeof (string))
                        .SetDocumentation ("Id раздела в структуре сметы");
                }

                if ( version > 8 )
                {
                    builder.AddSimpleField ("SectionNum", typeof (string))
                        .SetDocumentation ("№п/п нормы внутри структуры сметы");
                }

                schema = builder.Finish ();
            }

            return schema;
        }

        public override int GetHashCode ()
        {
            // Covers the same members as CheckEquality. FormulaNrm, ErrorInfo, Costs, SectionId,
            // SectionNum and SpecValue are left out of both.
            return Code.GetHashCode () ^ Name.GetHashCode () ^ Number.GetHashCode ()
                ^ LayerId.GetHashCode () ^ NormType.GetHashCode () ^ NormUnit.GetHashCode ()
                ^ Formula.GetHashCode () ^ Value.GetHashCode () ^ Price.GetHashCode ()
                ^ ListsComparer.GetListElementsHashCode (Resources) ^ ListsComparer.GetListElementsHashCode (FormulaParams)
                ^ ListsComparer.GetListElementsHashCode (Corrections);
        }

        public override bool Equals (object obj)
        {
            if ( ReferenceEquals (this, obj) )
            {
                return true;
            }

            if ( obj == null )
            {
                return false;
            }

            if ( GetType () != obj.GetType () )
            {
                return false;
            }

            return CheckEquality (this, (NormModel)obj);
        }

        protected static bool CheckEquality (NormModel first, NormModel second)
        {
            // Doubles are compared exactly, and the three child lists are compared element by
            // element through ListsComparer using the children's own Equals.
            return first.Code == second.Code
                && first.Name == second.Name
                && first.Number == second.Number
                && first.LayerId == second.LayerId
                && first.NormType == second.NormType
                && first.NormUnit == second.NormUnit
                && first.Formula == second.Formula
                && first.Value == second.Value
                && first.Price == second.Price
                && ListsComparer.CheckListsEquality (first.Resources, second.Resources)
                && ListsComparer.CheckListsEquality (first.FormulaParams, second.FormulaParams)
                && ListsComparer.CheckListsEquality (first.Corrections, second.Corrections);
        }

        /// <summary>
        /// Returns an empty string when there are no corrections. Otherwise each label is followed
        /// by the product of one property over all corrections, in the order Salary, Machine,
        /// Machinist, Material, Labor, LaborMachinist.
        /// </summary>
        private string GetCorrectionString ()
        {
            if ( !HasCorrection )
            {
                return string.Empty;
            }

            // Aggregate has no seed, which is safe here because HasCorrection guarantees at least
            // one correction. Example: Salary factors 1.15 and 1.2 give 1.38.
            double salary = Corrections.Select (c => c.Salary).Aggregate ((a, b) => a * b);
            double machine = Corrections.Select (c => c.Machine).Aggregate ((a, b) => a * b);
            double machinist = Corrections.Select (c => c.Machinist).Aggregate ((a, b) => a * b);
            double material = Corrections.Select (c => c.Material).Aggregate ((a, b) => a * b);
            double labor = Corrections.Select (c => c.Labor).Aggregate ((a, b) => a * b);
            double laborMachinist = Corrections.Select (c => c.LaborMachinist).Aggregate ((a, b) => a * b);

            Func<double, string> roundFunc = (double val) =>
            {
                // Rounds to six decimals and drops trailing zeros, so 1.38 prints as "1.38" and
                // 1.0 as "1". The current culture's decimal separator is used.
                return Math.Round (val, 6).ToString ("0.######");
            };

            return $"ЗП={roundFunc (salary)}; ЭМ={roundFunc (machine)}; ЗПМ={roundFunc (machinist)}; " +
                $"МР={roundFunc (material)}; ТЗ={roundFunc (labor)}; ТЗМ={roundFunc (laborMachinist)}";
        }
    }
}
