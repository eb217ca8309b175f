// Stand-in for Askia's closed AskiaCore engine: the error codes that ADXAPI's Tester names.
namespace AskiaCore
{
    public enum ErrorType
    {
        Undefined,
        NoQuestionnaire_Err,
        NoControl_Err,
        ScriptingError_Err,
        MissingProperty_Err,
        MissingContent_Err,
        InfiniteLoop_Err,
        NoPage_Err,
        MissingQuestion_Err,
        InvalidZip_Err,
        InvalidXmlFile_Err,
        InvalidSWFFile_Err,
        MissingFile_Err,
        InvalidXml_Err,
        MissingCachedFile_Err,
        NoOutput_Err,
        OutputConditionError_Err,
        BinaryNoDynamic_Err,
        BinaryNeedsYield_Err,
        CannotCreateDirectory_Err,
        TextNoStaticOrShare_Err,
        MissingAskiaHeadTag_Err,
        MissingAskiaFormTag_Err,
        MissingAskiaFormCloseTag_Err,
        MissingAskiaQuestionsTag_Err,
        MissingAskiaFootTag_Err
    }
}
