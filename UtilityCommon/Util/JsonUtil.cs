/*
 * Converts objects to and from JSON text with Newtonsoft.Json, and builds a JSON document from one
 * DataRow. getJsonObject copies named columns as strings into two dynamic JObjects, nests one
 * under the other as Metadata, then serializes the result through serializeObject with default
 * settings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;

namespace UtilityCommon.Util
{
    public static class JsonUtil
    {
        public static string serializeObject(Object value)
        {
            return JsonConvert.SerializeObject(value);
        }
        public static T deserializeObject<T>(string value)
        {
            // Date-shaped text is not turned into DateTime while reading, so it reaches string or
            // dynamic targets in its original format.
            return JsonConvert.DeserializeObject<T>(value, new JsonSerializerSettings
            {
                DateParseHandling = DateParseHandling.None//Los datos de fecha se toman como string
            });
        }
        public static string getJsonObject(DataRow row)
        {
            // A dynamic JObject creates a JSON property on each assignment, and properties keep
            // the order in which they are assigned.
            dynamic selector = new JObject();
            dynamic detalle = new JObject();

            //******** Datos Form *********
            selector.GuidDocument = row["GuidDocument"].ToString();
            // Looking up a column name the table lacks throws an ArgumentException. A DBNull value
            // prints as an empty string, so null columns become "" rather than JSON null.
            detalle.Status = row["Status"].ToString();
            detalle.MetadataEstatusApp = row["MetadataEstatusApp"].ToString();
            detalle.UserResponsibleApp = row["UserResponsibleApp"].ToString();
            detalle.ReferenceApp = row["ReferenceApp"].ToString();
            detalle.NotesApp = row["NotesApp"].ToString();
            detalle.ProcessApp = row["ProcessApp"].ToString();
            detalle.NoPaymentStatusapp = row["NoPaymentStatusapp"].ToString();
            detalle.ClaveDescripcion = row["ClaveDescripcion"].ToString();
            //******** Datos Form *********

            //******** Datos Subidos *********
            detalle.SourceFile = row["SourceFile"].ToString();
            detalle.Type_Otro = row["Type_Otro"].ToString();
            detalle.Type_Ext = row["Type_Ext"].ToString();
            // ToString on a DateTime value formats it with the current culture, not ISO 8601, so
            // the text depends on where the code runs.
            detalle.StartPeriodDate = row["StartPeriodDate"].ToString();
            detalle.EndPeriodDate = row["EndPeriodDate"].ToString();
            detalle.Period = row["Period"].ToString();
            detalle.Year = row["Year"].ToString();
            detalle.TotalPayRoll = row["TotalPayRoll"].ToString();
            //******** Datos Subidos *********

            //******** Metadata Type *********
            detalle.SalaryType = row["SalaryType"].ToString();
            detalle.Type = row["Type"].ToString();
            //******** Metadata Type *********

            //******** Metadata IsAso *********
            detalle.IsAsoBancos = row["IsAsoBancos"].ToString();
            detalle.IsAsoContabilidad = row["IsAsoContabilidad"].ToString();
            detalle.IsAsoComercial = row["IsAsoComercial"].ToString();
            //******** Metadata IsAso *********

            //******** Datos Validacion *********
            detalle.ValidationStatus = row["ValidationStatus"].ToString();
            //******** Datos Validacion *********

            //******** Datos Cancelacion *********
            detalle.CancelDate = row["CancelDate"].ToString();
            detalle.CancelStatus = row["CancelStatus"].ToString();
            //******** Datos Cancelacion *********

            //******** Estructura JSON *********
            selector.Metadata = detalle;
            // The output has the shape {"GuidDocument":"…","Metadata":{…}}, with every value a
            // string.
            return JsonUtil.serializeObject(selector);
        }
    }
}
