/*
 * Routes requests that reached the not-found handler to the pages that actually serve them, based
 * on the path prefix below the application root. Process404Err cuts both the requested URL and the
 * application base URL down to their path parts with GetStrAfterDblSlash. It then tests prefixes
 * in a fixed order: /KB/Nugget/, /KB/, /vURL/INV/, /vURL/R/ and /Print/FetchJob/. Each branch
 * peels path segments off a working copy with GetStrUpTo, checks them, and then transfers or
 * redirects; an unmatched path gets a plain not-found page from Real404. All stages write to a
 * daily text file through Log, and exceptions are logged rather than rethrown.
 */
using System;
using System.Configuration;
using System.Web;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace Handle404
{
    public static partial class Handle404Main
    {
        /// <summary>
        /// Folder for the log files, read from the LogPath app setting once, when the class is
        /// first used, and kept for the life of the class.
        /// </summary>
        private static string LogDir = ConfigurationManager.AppSettings["LogPath"];

        /// <summary>
        /// Process the specified object requested when the object was not found (db404Handler.aspx, db404handler.aspx and db404rv.aspx)
        /// </summary>
        /// <param name="RawURL"></param>
        /// <param name="RequestAppPath"></param>
        /// <param name="Remarks"></param>
        /// <param name="DebugLvl"></param>
        public static void Process404Err(string RawURL, string RequestAppPath, string Remarks, int DebugLvl)
        {
            string strReqURL, strBaseURL;
            int lngKBID;
            string strKBVersion, strFName;
            int intKBAttach;
            string FileName;
            string strSKU, strResName, ReqName, strDestURL;
            int intjobID;
            string finalURL;
            string rGuid;
            try
            {
                // If the URL requested ends in /none, clear the response and return nothing.  This is to
                //  overcome errors where there is a dummy server side include
                if (Strings.StrComp(Strings.Right(RawURL, 5), "/none", CompareMethod.Text) == 0)
                {
                    // Clearing the buffered output and returning sends an empty body instead of an
                    // error page; the Text comparison above matches /none in any letter case.
                    HttpContext.Current.Response.Clear();
                    return;
                }

                strReqURL = GetStrAfterDblSlash(RawURL);
                strBaseURL = GetStrAfterDblSlash(HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority) + RequestAppPath);

                // Only a positive debug level traces every request; the unhandled-404 and error
                // entries further down are logged regardless.
                if (DebugLvl > 0)
                {
                    Log("404handler:" + RawURL + "\r\n" + "ReqURL: " + strReqURL + "\r\n" + "BaseURL: " + strBaseURL + "\r\n" + "404handler Remarks: " + Remarks);
                }
                // InStr returns a 1-based position, so a result of 1 means the path starts with
                // the prefix, and Text comparison ignores case. This test must come before the
                // broader /KB/ test, or nugget paths would be taken by the KB branch.
                if (Strings.InStr(strReqURL, strBaseURL + "/KB/Nugget/", CompareMethod.Text) == 1)
                {
                    // - One of the cases we handle here is /kb/nugget/{knowledge_id}/{filename}.  This is perhaps 
                    //   when the file is embedded within the content, requested directly.  The dfault response is
                    //   a 404, so we trap it here, and fix accordingly
                    ReqName = Strings.Replace(strReqURL, strBaseURL + "/KB/Nugget/", "", 1, 1, CompareMethod.Text);
                    // For /App/KB/Nugget/42/pic.png the working string is 42/pic.png. This call
                    // takes 42 and leaves pic.png, and the next call takes pic.png as the file
                    // name, dropping anything after a further slash.
                    lngKBID = NZInt(GetStrUpTo(ref ReqName, "/"), 0);
                    FileName = GetStrUpTo(ref ReqName, "/");
                    // The characters rejected here are the same set IsValidFileName checks. A file
                    // name that fails, or a knowledge ID that isn't positive, skips the transfer
                    // and leaves the response untouched.
                    if (Strings.InStr(FileName, "/", CompareMethod.Binary) == 0 && Strings.InStr(FileName, "\\", CompareMethod.Binary) == 0 && Strings.InStr(FileName, "?", CompareMethod.Binary) == 0 && Strings.InStr(FileName, "*", CompareMethod.Binary) == 0 && Strings.InStr(FileName, "\"", CompareMethod.Binary) == 0 && Strings.InStr(FileName, "|", CompareMethod.Binary) == 0 && Strings.InStr(FileName, "<", CompareMethod.Binary) == 0 && Strings.InStr(FileName, ">", CompareMethod.Binary) == 0 && lngKBID > 0)
                    {
                        // only if all the parameters are satisfactory, we transfer
                        HttpContext.Current.Server.Transfer("../iKB/InfoNugget/ExtFunc/FileAccess.aspx?IID=" + lngKBID.ToString() + "&FN=" + HttpContext.Current.Server.UrlEncode(FileName), false);
                    }
                }
                else if (Strings.InStr(strReqURL, strBaseURL + "/KB/", CompareMethod.Text) == 1)
                {
                    // One of the other cases handled here is might also be http://{server:port}/KB/{kbid}/current, and such a request
                    //  should be redirected to the info nugget pages under http://{server:port}/IKB/InfoNugget/
                    ReqName = Strings.Replace(strReqURL, strBaseURL + "/KB/", "", 1, 1, CompareMethod.Text);
                    // format of info nugget URL is /KB/{knowledge ID}/{version}[/{file name}[/attachment id]]
                    lngKBID = NZInt(GetStrUpTo(ref ReqName, "/"), 0);
                    // Segments are taken in order: version, file name, attachment id. For
                    // 17/v2/doc.pdf/3 this gives ID 17, version v2, file doc.pdf and attachment 3.
                    // For 17/current the later calls get empty strings from GetStrUpTo.
                    strKBVersion = NZStr(GetStrUpTo(ref ReqName, "/"), "");
                    strFName = NZStr(GetStrUpTo(ref ReqName, "/"), "");
                    intKBAttach = NZInt(GetStrUpTo(ref ReqName, "/"), 0);
                    // A knowledge ID that isn't positive ends this branch with no redirect and no
                    // log entry.
                    if (lngKBID > 0)
                    {
                        string finalKBURL = "";

                        // The file name may still be empty in some cases, hence the check (i.e. if the /{knowledge ID}/{version}/ 
                        //   trailing slash is missing
                        if (Strings.Len(strFName) > 0 && IsValidFileName(strFName))
                        {
                            // Should never return a FileNotFound
                            if (Strings.Len(Strings.Trim(strKBVersion)) > 0 && !(Strings.StrComp(Strings.UCase(strKBVersion), "CURRENT") == 0))
                            {
                                // A named version other than CURRENT adds vn; UCase makes the
                                // CURRENT test case-insensitive. For example, /KB/17/v2/doc.pdf/3
                                // becomes
                                // /App/iKB/InfoNugget/ExtFunc/FileAccess.aspx?IID=17&FN=doc.pdf&vn=v2&att=3.
                                finalKBURL = strBaseURL + "/iKB/InfoNugget/ExtFunc/FileAccess.aspx?IID=" + lngKBID.ToString() + "&FN=" + HttpContext.Current.Server.UrlEncode(strFName) + "&vn=" + HttpContext.Current.Server.UrlEncode(strKBVersion) + "&att=" + intKBAttach.ToString();
                            }
                            else
                            {
                                // Should almost always return a FileNotFound error - since the version specified is "CURRENT"
                                //  just treat it like a current version request, and serve up the attachment
                                finalKBURL = strBaseURL + "/iKB/InfoNugget/ExtFunc/FileAccess.aspx?IID=" + lngKBID.ToString() + "&FN=" + HttpContext.Current.Server.UrlEncode(strFName) + "&att=" + intKBAttach.ToString();
                            }
                        }
                        else
                        {
                            // With no usable file name, the request goes to the nugget view page
                            // instead, again adding vn only for a named version other than
                            // CURRENT.
                            if (Strings.Len(Strings.Trim(strKBVersion)) > 0 && !(Strings.StrComp(Strings.UCase(strKBVersion), "CURRENT") == 0))
                            {
                                finalKBURL = strBaseURL + "/iKB/InfoNugget/NuggetView.aspx?iid=" + lngKBID.ToString() + "&vn=" + HttpUtility.UrlEncode(strKBVersion);
                            }
                            else
                            {
                                // A blank or CURRENT version leaves out vn, so /KB/17/current
                                // gives /App/iKB/InfoNugget/NuggetView.aspx?iid=17.
                                finalKBURL = strBaseURL + "/iKB/InfoNugget/NuggetView.aspx?iid=" + lngKBID.ToString();
                            }
                        }

                        // Don't use Server.Transfer here
                        if (Strings.Len(finalKBURL) > 0)
                        {
                            if (DebugLvl > 0)
                            {
                                Log("KB redirect to:" + finalKBURL);
                            }
                            // Passing false lets the request run on instead of ending it at the
                            // redirect. The target starts with the base path, so it is absolute
                            // from the site root.
                            HttpContext.Current.Response.Redirect(finalKBURL, false);
                        }
                        else
                        {
                            Log("Error in KB 404");
                        }
                    }
                }
                else if (Strings.InStr(strReqURL, strBaseURL + "/vURL/INV/", CompareMethod.Text) == 1)
                {
                    // Handle inventory images
                    //  Format: http://{server}:{port}/vURL/INV/{SKU}/{fileName}
                    ReqName = Strings.Replace(strReqURL, strBaseURL + "/vURL/INV/", "", 1, 1, CompareMethod.Text);
                    // For INV/AB12/main/img.jpg the SKU is AB12, the resource name is main and the
                    // file is img.jpg. The resource name is read only to move past it and isn't
                    // passed on.
                    strSKU = NZStr(GetStrUpTo(ref ReqName, "/"), "");
                    strResName = NZStr(GetStrUpTo(ref ReqName, "/"), "");
                    FileName = NZStr(GetStrUpTo(ref ReqName, "/"), "");

                    // Both SKU and file name must be non-empty, and the file name must be free of
                    // path and wildcard characters; otherwise nothing is transferred.
                    if (Strings.Len(strSKU) > 0 && Strings.Len(FileName) > 0)
                    {
                        if (IsValidFileName(FileName))
                        {
                            strDestURL = strBaseURL + "/iInvMgmt/Inventory/DownloadImage.aspx?sku=" + HttpUtility.UrlEncode(strSKU) + "&fn=" + HttpUtility.UrlEncode(FileName);
                            // Server.Transfer runs the target page within the same request, so the
                            // client keeps seeing the /vURL address.
                            HttpContext.Current.Server.Transfer(strDestURL);
                        }
                    }
                }
                else if (Strings.InStr(strReqURL, strBaseURL + "/vURL/R/", CompareMethod.Text) == 1)
                {
                    // Handle resource requests
                    //  Format: http://{Server}:{port}/vURL/R/{ResGUID}.{ext}
                    ReqName = Strings.Replace(strReqURL, strBaseURL + "/vURL/R/", "", 1, 1, CompareMethod.Text);
                    // Everything before the first dot is the resource id, so R/abc.png gives abc.
                    // With no dot the whole remainder is used, and a leading dot gives an empty
                    // id, which skips the transfer.
                    rGuid = NZStr(GetStrUpTo(ref ReqName, "."), "");

                    if (Strings.Len(rGuid) > 0)
                    {
                        finalURL = strBaseURL + "/BCMain/Redirect.aspx?RGUID=" + HttpUtility.UrlEncode(rGuid);
                        HttpContext.Current.Server.Transfer(finalURL);
                    }
                }
                else if (Strings.InStr(strReqURL, strBaseURL + "/Print/FetchJob/", CompareMethod.Text) == 1)
                {
                    // Handle print/fetch job requests
                    //  Format: http://{Server}:{port}/Print/FetchJob/{PrintJobID}.hpj
                    ReqName = Strings.Replace(strReqURL, strBaseURL + "/Print/FetchJob/", "", 1, 1, CompareMethod.Text);
                    // The segment up to the next slash, suffix included, goes through NZInt; only
                    // a positive result leads to the transfer.
                    intjobID = NZInt(GetStrUpTo(ref ReqName, "/"), 0);
                    if (intjobID > 0)
                    {
                        HttpContext.Current.Server.Transfer("../Print/FetchJob.aspx?Job=" + intjobID.ToString(), false);
                    }
                }
                else
                {
                    // Some other unhandled 404 error
                    Log("Unhandled 404 RawURL: " + RawURL + "\r\n" + "   ReqURL: " + strReqURL + "\r\n" + "   BaseURL: " + strBaseURL);
                    // Remarks isn't forwarded, so the log entry Real404 writes has an empty
                    // details field.
                    Real404(RawURL);
                }
            }
            catch (Exception ex)
            {
                // SetProjectError loads the exception into the VB Err object so Information.Err()
                // can report its number and description; ClearProjectError resets that object
                // afterwards.
                ProjectData.SetProjectError(ex);
                Log("Err " + Information.Err().Number.ToString() + " in Handle404: " + Information.Err().Description + "\r\n" + "404handler Remarks: " + Remarks);
                ProjectData.ClearProjectError();
            }
        }

        private static string GetStrAfterDblSlash(string URL)
        {
            string ret = "";
            int slashPos;
            slashPos = Strings.InStr(URL, "//", CompareMethod.Binary);
            if (slashPos > 0)
            {
                // Mid is 1-based, so slashPos + 2 starts just after both slashes.
                URL = Strings.Mid(URL, slashPos + 2);
                slashPos = Strings.InStr(URL, "/", CompareMethod.Binary);
                if (slashPos > 0)
                {
                    ret = Strings.Mid(URL, slashPos);
                }
            }
            else
            {
                // There isn't a "//" in the URL String, so we return everything afte the first slash
                slashPos = Strings.InStr(URL, "/", CompareMethod.Binary);
                if (slashPos > 0)
                {
                    ret = Strings.Mid(URL, slashPos);
                }
            }
            return ret;
        }

        /// <summary>
        /// Extract the sub string (from the start of the string, passed in by reference until a matching delimitter is found.  The sub string is returned
        ///  and the source string (passed in by reference is shortened, to remove the matched sub string
        /// </summary>
        /// <param name="Data"></param>
        /// <param name="MatchChar"></param>
        /// <returns></returns>
        private static string GetStrUpTo(ref string Data, string MatchChar = "/")
        {
            string ret = "";
            int matchPos;
            // With data 12/v2/a.pdf and delimiter /, matchPos is 3, so 12 is returned and Data
            // becomes v2/a.pdf. A leading delimiter returns an empty string but still strips it.
            // No match returns the whole string and empties Data, so later calls keep returning
            // empty strings.
            matchPos = Strings.InStr(Data, MatchChar, CompareMethod.Binary);
            if (matchPos > 0)
            {
                if (matchPos > 1)
                {
                    ret = Strings.Left(Data, matchPos - 1);
                }
                // Adding Len(MatchChar) skips the whole delimiter, so delimiters longer than one
                // character are removed completely.
                Data = Strings.Mid(Data, matchPos + Strings.Len(MatchChar));
            }
            else
            {
                ret = Data;
                Data = "";
            }
            return ret;
        }

        /// <summary>
        /// Check if the file name supplied is a valid file name
        /// </summary>
        /// <param name="FileName"></param>
        /// <returns></returns>
        /// <remarks>Checks for invalid characters and such</remarks>
        private static bool IsValidFileName(string FileName)
        {
            bool blnValidFile;
            // An empty name contains none of these characters and is accepted, which is why
            // callers check the length separately.
            if (Strings.InStr(FileName, "/", CompareMethod.Binary) == 0 && Strings.InStr(FileName, "\\", CompareMethod.Binary) == 0 && Strings.InStr(FileName, "?", CompareMethod.Binary) == 0 && Strings.InStr(FileName, "*", CompareMethod.Binary) == 0 && Strings.InStr(FileName, "\"", CompareMethod.Binary) == 0 && Strings.InStr(FileName, "|", CompareMethod.Binary) == 0 && Strings.InStr(FileName, "<", CompareMethod.Binary) == 0 && Strings.InStr(FileName, ">", CompareMethod.Binary) == 0)
            {
                blnValidFile = true;
            }
            else
            {
                blnValidFile = false;
            }
            return blnValidFile;
        }

        /// <summary>
        /// Service true 404 errors
        /// </summary>
        /// <param name="FullReqURL">The fully qualified requested URL</param>
        /// <param name="Remarks">Any optional remarks (e.g. server port, IP)</param>
        /// <remarks>Logs the error, then write something to the browser</remarks>
        private static void Real404(string FullReqURL, string Remarks = "")
        {
            Log("!!! 404 Err - " + FullReqURL + "\r\n" + "Other details: " + Remarks);
            // Clearing first drops any output already buffered, so only this message goes out. The
            // URL is HTML-encoded because it comes straight from the request.
            HttpContext.Current.Response.Clear();
            HttpContext.Current.Response.Write("404 Error - Resource not found. The resource you requested for was not found on this server.");
            HttpContext.Current.Response.Write("<BR><BR>");
            HttpContext.Current.Response.Write("ReqURL: " + HttpUtility.HtmlEncode(FullReqURL) + "<BR>");
            // CompleteRequest skips the remaining pipeline events and goes on to EndRequest.
            HttpContext.Current.ApplicationInstance.CompleteRequest();
        }

        private static bool Log(string strData)
        {
            bool ret = false;
            string strLogfile;
            System.IO.TextWriter sw;
            try
            {
                // Each call appends one time-stamped line to a file named for the current day
                // under LogDir, so one day's entries share a file.
                strLogfile = LogDir + "\\Handle404_" + Strings.Format(DateAndTime.Today, "d MMM yyyy") + ".txt";
                sw = System.IO.File.AppendText(strLogfile);
                sw.Write(Conversions.ToString(DateAndTime.Now) + " -> " + strData + "\r\n");
                // Close flushes the writer and releases the file, so the next call can open it
                // again to append.
                sw.Close();
                sw = null;
            }
            catch (Exception)
            {
                // Any failure to open or write the file is swallowed, so logging never throws into
                // the request.
                sw = null;
            }
            return ret;
        }
    }
}
