/*
 * Reads and writes typed configuration values stored as rows keyed by section, subsection and key
 * name. The two getters read one value column and, when it yields nothing, pass the given default
 * to WriteGlobalConfigItem on the same context before returning that default.
 * WriteGlobalConfigItem picks the value column and ValueType from the runtime type of the value
 * and clears the other columns first. WriteGlobalConfigItemSP instead passes every column as a
 * parameter to a stored procedure and returns its result code. Every method works on a context
 * supplied by the caller, and none of them disposes it or calls SaveChanges.
 */
using System;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using SWConfigDataSharedLib.Exceptions;

namespace IpPbx.Configuration.Controller.Adapter
{
   internal class GlobalConfigItems
   {
	  /// <summary>
	  /// The projection to the nullable ValueInt makes FirstOrDefault return null both when no row
	  /// matches and when the matching row has no integer value.
	  /// </summary>
	  public static int GetGlobalConfigItemIntValue(IpPbxContext context, string section, string subSection,
		 string keyName, int defaultValue)
	  {
		 var value = (from x in context.GlobalConfigItems
			where x.Section == section && x.SubSection == subSection && x.KeyName == keyName
			select x.ValueInt).FirstOrDefault();

		 // In the second case the existing row is found again by WriteGlobalConfigItem and
		 // overwritten as an INT row holding the default, so a row of another type under this key
		 // loses its value.
		 if (!value.HasValue)
		 {
			WriteGlobalConfigItem(context, section, subSection, keyName, defaultValue);
		 }

		 return value == null ? defaultValue : (int) value;
	  }

	  /// <summary>
	  /// The default is both returned and staged on the context when the key yields no string, in
	  /// the same way as the integer getter.
	  /// </summary>
	  public static string GetGlobalConfigItemStringValue(IpPbxContext context, string section, string subSection,
		 string keyName, string defaultValue)
	  {
		 var item = (from x in context.GlobalConfigItems
			where x.Section == section && x.SubSection == subSection && x.KeyName == keyName
			select new { x.ValueString, x.ValueText }).FirstOrDefault();
		 // Item is null when no row matches, so value stays null and the default path below is
		 // taken.
		 var value = item == null ? null : item.ValueString ?? item.ValueText;

		 // A row stored as TEXT has a null ValueString, so its value is read from ValueText.
		 if (value == null)
		 {
			WriteGlobalConfigItem(context, section, subSection, keyName, defaultValue);
		 }

		 return value == null ? defaultValue : value;
	  }

	  /// <summary>
	  /// The change is only tracked by the context: a new row is added to the set, an existing one
	  /// is modified in place, and nothing is written until the caller saves.
	  /// </summary>
	  public static void WriteGlobalConfigItem(IpPbxContext context, string section, string subsection, string key,
		 object Value)
	  {
		 var globalConfigItem = context.GlobalConfigItems.FirstOrDefault(x =>
			x.Section == section && x.SubSection == subsection && x.KeyName == key);
		 if (globalConfigItem == null)
		 {
			globalConfigItem = new GlobalConfigItem
			{
			   Section = section,
			   SubSection = subsection,
			   KeyName = key
			};

			context.GlobalConfigItems.Add(globalConfigItem);
		 }

		 // Every value column is cleared so that after the switch only the column matching
		 // ValueType holds data, even when a row changes type.
		 globalConfigItem.ValueBinary = null;
		 globalConfigItem.ValueDateTime = null;
		 globalConfigItem.ValueDecimal = null;
		 globalConfigItem.ValueGuid = null;
		 globalConfigItem.ValueInt = null;
		 globalConfigItem.ValueLong = null;
		 globalConfigItem.ValueString = null;
		 globalConfigItem.ValueText = null;
		 globalConfigItem.ValueDateTime = null;
		 globalConfigItem.ValueDecimal = null;

		 // The type patterns are checked in order. A null Value matches none of them and reaches
		 // the default branch.
		 switch (Value)
		 {
			case Guid guid:
			   globalConfigItem.ValueType = GlobalConfigDataItemType.GUID;
			   globalConfigItem.ValueGuid = (Guid) Value;
			   break;
			case long @long:
			   globalConfigItem.ValueType = GlobalConfigDataItemType.LONG;
			   globalConfigItem.ValueLong = (long) Value;
			   break;
			case int @int:
			   globalConfigItem.ValueType = GlobalConfigDataItemType.INT;
			   globalConfigItem.ValueInt = (int) Value;
			   break;
			case string s:
			{
			   // The 256-character limit matches the size of the @ValueString parameter below. For
			   // example, a 300-character string is stored as TEXT in ValueText, while one of
			   // exactly 256 characters stays STR in ValueString.
			   if (s.Length > 256)
			   {
				  globalConfigItem.ValueType = GlobalConfigDataItemType.TEXT;
				  globalConfigItem.ValueText = (string) Value;
			   }
			   else
			   {
				  globalConfigItem.ValueType = GlobalConfigDataItemType.STR;
				  globalConfigItem.ValueString = (string) Value;
			   }

			   break;
			}
			case decimal dec:
			   globalConfigItem.ValueType = GlobalConfigDataItemType.DEC;
			   globalConfigItem.ValueDecimal = (decimal) Value;
			   break;
			case byte[] bytes:
			   globalConfigItem.ValueType = GlobalConfigDataItemType.BIN;
			   globalConfigItem.ValueBinary = (byte[]) Value;
			   break;
			case DateTime time:
			   globalConfigItem.ValueType = GlobalConfigDataItemType.DATETIME;
			   globalConfigItem.ValueDateTime = (DateTime) Value;
			   break;
			// The row is already cleared and, if new, added to the context before this throw, so
			// the caller's context holds that change when the exception leaves.
			default:
			   throw new SArgumentException("Not supported datatype in GlobalConfigItems.");
		 }
	  }

	  /// <summary>
	  /// Each argument maps to one SqlParameter whose type, size and precision are fixed here, and
	  /// any null argument is sent as DBNull.Value so the procedure receives SQL NULL.
	  /// </summary>
	  public static int WriteGlobalConfigItemSP(IpPbxContext context, string section, string subSection, string keyName,
		 short? valueType, string valueString, byte[] valueBinary, int? valueInt, long? valueLong, decimal? valueDecimal,
		 Guid? valueGuid, string valueText, DateTime? valueDateTime)
	  {
		 var prmSection = new SqlParameter
		 {
			ParameterName = "@Section",
			SqlDbType = SqlDbType.NVarChar,
			Direction = ParameterDirection.Input,
			Value = section,
			Size = 50
		 };

		 if (prmSection.Value == null) prmSection.Value = DBNull.Value;

		 var prmSubSection = new SqlParameter
		 {
			ParameterName = "@SubSection",
			SqlDbType = SqlDbType.NVarChar,
			Direction = ParameterDirection.Input,
			Value = subSection,
			Size = 50
		 };

		 if (prmSubSection.Value == null) prmSubSection.Value = DBNull.Value;

		 var prmKeyName = new SqlParameter
		 {
			ParameterName = "@KeyName",
			SqlDbType = SqlDbType.NVarChar,
			Direction = ParameterDirection.Input,
			Value = keyName,
			Size = 50
		 };

		 if (prmKeyName.Value == null) prmKeyName.Value = DBNull.Value;

		 var prmValueType = new SqlParameter
		 {
			ParameterName = "@ValueType",
			SqlDbType = SqlDbType.SmallInt,
			Direction = ParameterDirection.Input,
			Value = (valueType ?? 0),
			Precision = 5,
			Scale = 0
		 };

		 // The value set in the initializer is replaced here when valueType is null, so the
		 // procedure gets NULL rather than 0. The same pattern is used for the other nullable
		 // value types below.
		 if (valueType == null) prmValueType.Value = DBNull.Value;

		 var prmValueString = new SqlParameter
		 {
			ParameterName = "@ValueString",
			SqlDbType = SqlDbType.NVarChar,
			Direction = ParameterDirection.Input,
			Value = valueString,
			Size = 256
		 };

		 if (prmValueString.Value == null) prmValueString.Value = DBNull.Value;

		 var prmValueBinary = new SqlParameter
		 {
			ParameterName = "@ValueBinary",
			SqlDbType = SqlDbType.Image,
			Direction = ParameterDirection.Input,
			Value = valueBinary,
			Size = int.MaxValue
		 };

		 if (prmValueBinary.Value == null) prmValueBinary.Value = DBNull.Value;

		 var prmValueInt = new SqlParameter
		 {
			ParameterName = "@ValueInt",
			SqlDbType = SqlDbType.Int,
			Direction = ParameterDirection.Input,
			Value = (valueInt ?? 0),
			Precision = 10,
			Scale = 0
		 };

		 if (valueInt == null) prmValueInt.Value = DBNull.Value;

		 var prmValueLong = new SqlParameter
		 {
			ParameterName = "@ValueLong",
			SqlDbType = SqlDbType.BigInt,
			Direction = ParameterDirection.Input,
			Value = (valueLong ?? 0),
			Precision = 19,
			Scale = 0
		 };

		 if (valueLong == null) prmValueLong.Value = DBNull.Value;

		 var prmValueDecimal = new SqlParameter
		 {
			ParameterName = "@ValueDecimal",
			SqlDbType = SqlDbType.Decimal,
			Direction = ParameterDirection.Input,
			Value = (valueDecimal ?? 0),
			Precision = 18,
			Scale = 4
		 };

		 if (valueDecimal == null) prmValueDecimal.Value = DBNull.Value;

		 var prmValueGuid = new SqlParameter
		 {
			ParameterName = "@ValueGuid",
			SqlDbType = SqlDbType.UniqueIdentifier,
			Direction = ParameterDirection.Input,
			Value = (valueGuid ?? Guid.Empty)
		 };

		 if (valueGuid == null) prmValueGuid.Value = DBNull.Value;

		 var prmValueText = new SqlParameter
		 {
			ParameterName = "@ValueText",
			SqlDbType = SqlDbType.Text,
			Direction = ParameterDirection.Input,
			Value = valueText,
			Size = int.MaxValue
		 };

		 if (prmValueText.Value == null) prmValueText.Value = DBNull.Value;

		 var prmValueDateTime = new SqlParameter
		 {
			ParameterName = "@ValueDateTime",
			SqlDbType = SqlDbType.DateTime,
			Direction = ParameterDirection.Input,
			Value = (valueDateTime ?? DateTime.MinValue)
		 };

		 if (valueDateTime == null)
		 {
			prmValueDateTime.Value = DBNull.Value;
		 }

		 // The output parameter receives the procedure's return value through the EXEC @procResult
		 // = form of the command text.
		 var prmResult = new SqlParameter
		 {
			ParameterName = "@procResult",
			SqlDbType = SqlDbType.Int,
			Direction = ParameterDirection.Output
		 };

		 // DoNotEnsureTransaction stops the context from wrapping this command in a transaction of
		 // its own, so it runs in whatever transaction the connection already has.
		 context.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction,
			"EXEC @procResult = [dbo].[ixtenex_WriteGlobalConfigItem] @Section, @SubSection, @KeyName, @ValueType, @ValueString, @ValueBinary, @ValueInt, @ValueLong, @ValueDecimal, @ValueGuid, @ValueText, @ValueDateTime",
			prmSection, prmSubSection, prmKeyName, prmValueType, prmValueString, prmValueBinary, prmValueInt,
			prmValueLong, prmValueDecimal, prmValueGuid, prmValueText, prmValueDateTime, prmResult);


		 // The cast assumes the procedure returned an integer and reads the output value only
		 // after ExecuteSqlCommand has completed.
		 return (int) prmResult.Value;
	  }
   }
}
