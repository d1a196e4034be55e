/*
 * Converts a string value bound for a COM object's property into the type that the property's
 * setter expects, and returns any non-string value unchanged. It reads the object's type
 * information through IDispatch and finds the property-put function with the given name. From
 * there it maps an enum member name to its value or parses a date. If the type info cannot be
 * read, or gives no result, fixed name tables and the property's current value decide the
 * conversion.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;

namespace SAP_AddOns_WebApp.Services;

[SupportedOSPlatform("windows")]
internal static class DiComValue
{
  /// <summary>
  /// Declares only the first two IDispatch methods, in vtable order, which is enough to fetch the
  /// object's ITypeInfo.
  /// </summary>
  [ComImport]
  [Guid("00020400-0000-0000-C000-000000000046")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface IDispatchInfo
  {
    void GetTypeInfoCount(out uint count);
    void GetTypeInfo(uint index, uint locale, out ITypeInfo info);
  }

  /// <summary>
  /// Fallback map from document object names to integer codes. It is used only for the
  /// DocObjectCode property, when reflection does not resolve the value.
  /// </summary>
  private static readonly Dictionary<string, int> DraftObjectTypes = new(StringComparer.Ordinal)
  {
    ["oInvoices"] = 13,
    ["oCreditNotes"] = 14,
    ["oDeliveryNotes"] = 15,
    ["oReturns"] = 16,
    ["oOrders"] = 17,
    ["oPurchaseInvoices"] = 18,
    ["oPurchaseCreditNotes"] = 19,
    ["oPurchaseOrders"] = 22,
    ["oQuotations"] = 23,
    ["oPurchaseQuotations"] = 540000006,
    ["oDownPayments"] = 203,
    ["oPurchaseDownPayments"] = 204,
    ["oPurchaseDeliveryNotes"] = 20,
    ["oPurchaseReturns"] = 21,
    ["oInventoryGenEntry"] = 59,
    ["oInventoryGenExit"] = 60,
  };

  internal static object Convert(object target, string property, object value)
  {
    if (value is not string text)
      return value;

    ITypeInfo? typeInfo = null;
    try
    {
      ((IDispatchInfo)target).GetTypeInfo(0, 0, out typeInfo);
      // TYPEATTR is copied into a managed struct before it is released, so cFuncs stays valid
      // after the native memory is freed.
      typeInfo.GetTypeAttr(out nint attrPtr);
      var attr = Marshal.PtrToStructure<TYPEATTR>(attrPtr);
      typeInfo.ReleaseTypeAttr(attrPtr);
      for (int i = 0; i < attr.cFuncs; i++)
      {
        typeInfo.GetFuncDesc(i, out nint funcPtr);
        try
        {
          var func = Marshal.PtrToStructure<FUNCDESC>(funcPtr);
          typeInfo.GetDocumentation(func.memid, out var name, out _, out _, out _);
          // The name match ignores case, but the function must be a put accessor with at least one
          // parameter. Getters share the property's name and would otherwise match.
          if (!string.Equals(name, property, StringComparison.OrdinalIgnoreCase)
              || func.invkind != INVOKEKIND.INVOKE_PROPERTYPUT || func.cParams < 1)
            continue;

          // The first parameter's element description holds the type that the setter accepts.
          var param = Marshal.PtrToStructure<ELEMDESC>(func.lprgelemdescParam);
          var td = param.tdesc;
          if (td.vt == (short)VarEnum.VT_USERDEFINED)
          {
            // For a user-defined type, lpValue carries an href handle, which is resolved here to
            // the referenced type info.
            typeInfo.GetRefTypeInfo((int)td.lpValue.ToInt64(), out ITypeInfo enumInfo);
            try
            {
              enumInfo.GetTypeAttr(out nint enumAttrPtr);
              var enumAttr = Marshal.PtrToStructure<TYPEATTR>(enumAttrPtr);
              enumInfo.ReleaseTypeAttr(enumAttrPtr);
              if (enumAttr.typekind == TYPEKIND.TKIND_ENUM)
              {
                for (int v = 0; v < enumAttr.cVars; v++)
                {
                  enumInfo.GetVarDesc(v, out nint varPtr);
                  try
                  {
                    var varDesc = Marshal.PtrToStructure<VARDESC>(varPtr);
                    enumInfo.GetDocumentation(varDesc.memid, out var memberName, out _, out _, out _);
                    // Member names are compared case-sensitively. For example, text "tYES" returns
                    // that member's constant as a boxed value.
                    if (memberName == text)
                      return Marshal.GetObjectForNativeVariant(varDesc.desc.lpvarValue);
                  }
                  finally
                  {
                    enumInfo.ReleaseVarDesc(varPtr);
                  }
                }
                // An enum with no matching member is a hard error, and the catch below rethrows
                // it. Other reflection failures fall through to the fallback instead.
                throw new InvalidOperationException(
                    $"Giá trị '{text}' không thuộc enum của field '{property}' trong DI API đã cài.");
              }
            }
            finally
            {
              Marshal.ReleaseComObject(enumInfo);
            }
          }
          else if (td.vt == (short)VarEnum.VT_DATE)
          {
            return DateTime.Parse(text, CultureInfo.InvariantCulture);
          }
        }
        finally
        {
          typeInfo.ReleaseFuncDesc(funcPtr);
        }
      }
    }
    catch (InvalidOperationException)
    {
      // Rethrowing lets the unknown-enum error reach the caller instead of being swallowed by the
      // general catch.
      throw;
    }
    catch
    {
      // Reflection không dùng được -> rơi về fallback theo kiểu Get hiện có.
    }
    finally
    {
      if (typeInfo != null)
        Marshal.ReleaseComObject(typeInfo);
    }

    // For example, DocType "dDocument_Service" becomes 1.
    if (property == "DocType" && text is "dDocument_Items" or "dDocument_Service")
      return text == "dDocument_Items" ? 0 : 1;

    if (property == "DownPaymentType" && text is "dptRequest" or "dptInvoice")
      return text == "dptRequest" ? 0 : 1;

    if (property == "DocObjectCode" && DraftObjectTypes.TryGetValue(text, out var draftObjectType))
      return draftObjectType;

    // This check applies to any property, after the property-specific checks above.
    if (text is "tYES" or "tNO")
      return text == "tYES" ? 1 : 0;

    object? current = null;
    // The current value decides whether to parse a date. If the read fails, current stays null and
    // the original string is returned.
    try { current = DiApiWorker.Get(target, property); } catch { }
    return current is DateTime
        ? DateTime.Parse(text, CultureInfo.InvariantCulture)
        : value;
  }
}
