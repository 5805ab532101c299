// Extração do nome do documento em edição no Acrobat Reader
// =========================================================


using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.Logging;
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.Acrobat;

[ DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.WindowTitleOnly) ]
public class AcrobatRetreiver : DocumentRetreiverBase {
/// <summary>
/// Matches the process name ignoring case, so "ACROBAT" or "acrobat" both qualify.
/// </summary>
protected override bool CheckForProcess(ApplicationInfo application) {
return string.Equals( application.ProcessName, "Acrobat", StringComparison.OrdinalIgnoreCase );
} // CheckForProcess

/// <summary>
/// Title and result of the last COM lookup; both are set together in
/// GetDocumentInfo(ApplicationInfo).
/// </summary>
string _ultimoWindowTitle;
DocumentInfo _ultimoDocumentInfo;

protected override DocumentInfo GetDocumentInfo( ApplicationInfo application )
{
	// An unchanged title returns the cached result, including a cached null, so Acrobat is only
	// queried again when the title changes.
	if( _ultimoWindowTitle == application.WindowTitle )
		return _ultimoDocumentInfo;
	else
	{
		_ultimoDocumentInfo = GetDocumentInfo();
		_ultimoWindowTitle = application.WindowTitle;

		return _ultimoDocumentInfo;
	} // if
}


DocumentInfo GetDocumentInfo()
{
	dynamic AcroApp = null;
	dynamic AcroAVDoc = null;
	dynamic AcroPDDoc = null;
	dynamic AcroJSObject = null;
	dynamic AcroPath = null;

	try
	{
		// Attaches through the AcroExch.App ProgID; every call below is a late-bound COM call made
		// through InvokeMember.
		AcroApp = Activator.CreateInstance( Type.GetTypeFromProgID( "AcroExch.App" ) );

		AcroAVDoc = InvokeMember( AcroApp, "GetActiveDoc", System.Reflection.BindingFlags.InvokeMethod );

		if( AcroAVDoc == null )
		{
			ApplicationLog.WriteInfo( "No Acrobat AVDoc was found" );

			return null;
		}
		else
		{
			AcroPDDoc = InvokeMember( AcroAVDoc, "GetPDDoc", System.Reflection.BindingFlags.InvokeMethod );
			AcroJSObject = InvokeMember( AcroPDDoc, "GetJSObject", System.Reflection.BindingFlags.InvokeMethod );
			// Reads the path property from the document's JavaScript object; its value is expected
			// in the leading-slash form handled below.
			AcroPath = InvokeMember( AcroJSObject, "path", System.Reflection.BindingFlags.GetProperty );

			string documentName;

			if( AcroPath != null )
			{
				documentName = AcroPath.ToString();

				// Paths without a leading slash, and a null path, fall through to the final return
				// null.
				if( documentName.StartsWith( "/" ) )
				{
					// E.g. "/c/Docs/a.pdf" becomes "c:/Docs/a.pdf" and then "c:\Docs\a.pdf",
					// giving group name "a.pdf".
					documentName = documentName.Substring( 1, 1 ) + ":" + documentName.Substring( 2 ); // /c == c:

					documentName = documentName.Replace( '/', '\\' );

					var documentInfo = new DocumentInfo
					{
						DocumentGroupName = System.IO.Path.GetFileName( documentName ),
						DocumentName = documentName,
                        DocumentType = "Acrobat"
					};

					return documentInfo;
				} // if
			} // if
		} // if
	}
	catch( Exception x )
	{
		ApplicationLog.WriteError( x );
	}
	finally
	{
		// COM objects are released in reverse order of creation; any left null by an early exit
		// are skipped.
		if( AcroJSObject != null )
			System.Runtime.InteropServices.Marshal.ReleaseComObject( AcroJSObject );
		if( AcroPDDoc != null )
			System.Runtime.InteropServices.Marshal.ReleaseComObject( AcroPDDoc );
		if( AcroAVDoc != null )
			System.Runtime.InteropServices.Marshal.ReleaseComObject( AcroAVDoc );
		if( AcroApp != null )
			System.Runtime.InteropServices.Marshal.ReleaseComObject( AcroApp );
	}  // try

	return null;
} // GetDocumentInfo


/// <summary>
/// Reflection call on the runtime type; a null object throws NullReferenceException, which the
/// catch above logs before null is returned.
/// </summary>
static object InvokeMember( object o, string name, System.Reflection.BindingFlags flags, params object[] args ) => o.GetType().InvokeMember( name, flags, null, o, args );



} // Classe AcrobatRetreiver
