/*
 * Shows the images attached to one record and lets the user view, delete or upload them. The
 * record is chosen by the query values iformid, tablename and irecno. Each request, Page_Load
 * rebuilds a single table row from the FileUplad rows for that record, one cell per image, and
 * shows the first image in Image1. ASP.NET runs Page_Load before postback events, so
 * RaisePostBackEvent, showImage and deleteImage can find the cells by their "tableCell" IDs.
 * Button1_Click inserts a new row, saves the file and a "_compress" thumbnail, and changes the
 * table in place. Every method builds the file path from sYearMonth and the same underscore-joined
 * values, so they must all build it the same way.
 */
namespace ASP {
    using System;
    using System.Configuration;
    using System.Data;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Web;
    using System.Web.Caching;
    using System.Web.DynamicData;
    using System.Web.Profile;
    using System.Web.Security;
    using System.Web.SessionState;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using sysBaseDAL.common;
    using sysBaseBll;
    
    
    /// <summary>
    /// The page passes itself to GetPostBackEventReference, so clicks on the generated labels and
    /// delete icons come back to the IPostBackEventHandler method below rather than to a control's
    /// event.
    /// </summary>
    public class Base_imageUpload_imageMultiShow : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState, System.Web.UI.IPostBackEventHandler {
        
        /// <summary>
        /// The large preview image. Page_Load adds the tablename, iformid, iTableRecNo and iRecNo
        /// attributes to it, and they go to the browser for the client-side openImageWindow
        /// handler.
        /// </summary>
        protected System.Web.UI.WebControls.Image Image1;
        
        /// <summary>
        /// Holds exactly one row, added by Page_Load on every request. Image cells have IDs
        /// "tableCell" plus the record number. When usetype is not "view", the last cell is an add
        /// button with no ID.
        /// </summary>
        protected System.Web.UI.WebControls.Table Table1;
        
        protected System.Web.UI.WebControls.FileUpload FileUpload1;
        
        /// <summary>
        /// Supplies the display name stored as sFileShowName on upload. showImage fills it from the
        /// database.
        /// </summary>
        protected System.Web.UI.WebControls.TextBox TextBox1;
        
        protected System.Web.UI.WebControls.Button Button1;
        
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        
        protected System.Web.Profile.DefaultProfile Profile {
            get {
                return ((System.Web.Profile.DefaultProfile)(this.Context.Profile));
            }
        }
        
        protected global::ASP.global_asax ApplicationInstance {
            get {
                return ((global::ASP.global_asax)(this.Context.ApplicationInstance));
            }
        }
        
        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, for example
        /// O'Neil becomes O''Neil. A null value is returned unchanged.
        /// </summary>
        private static string sqlText(string value) {
            if ((value == null)) {
                return value;
            }
            return value.Replace("\'", "\'\'");
        }
        
        /// <summary>
        /// Resolves both paths with GetFullPath, so segments like "..\.." are removed before
        /// comparing. For example, images\x\..\..\web.config resolves outside images and returns
        /// false. A separator is appended to the root so a sibling such as "images2" does not match
        /// "images". Any exception from an invalid path gives false.
        /// </summary>
        private static bool isInFolder(string folder, string file) {
            try {
                string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(file).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch {
                return false;
            }
        }
        
        /// <summary>
        /// Runs on every request, postbacks included. The later postback handlers depend on the
        /// cells it creates.
        /// </summary>
        protected void Page_Load(object sender, System.EventArgs e) {
            int iWidth;
            // Defaults to 390 by 340. A non-numeric width or height makes Convert.ToInt32 throw
            // before the try block below.
            if ((Request.QueryString["width"] == null)) {
                iWidth = 390;
            }
            else {
                iWidth = Convert.ToInt32(Request.QueryString["width"]);
            }
            int iHeight;
            if ((Request.QueryString["height"] == null)) {
                iHeight = 340;
            }
            else {
                iHeight = Convert.ToInt32(Request.QueryString["height"]);
            }
            string iformid;
            if ((Request.QueryString["iformid"] == null)) {
                iformid = "";
            }
            else {
                iformid = Request.QueryString["iformid"].ToString();
            }
            string tablename;
            if ((Request.QueryString["tablename"] == null)) {
                tablename = "";
            }
            else {
                tablename = Request.QueryString["tablename"].ToString();
            }
            string iRecNo;
            if ((Request.QueryString["irecno"] == null)) {
                iRecNo = "";
            }
            else {
                iRecNo = Request.QueryString["irecno"].ToString();
            }
            string usetype;
            // Request.Params searches the query string, form, cookies and server variables. Any
            // value other than "view" shows the delete icons and the add cell.
            if ((Request.Params["usetype"] == null)) {
                usetype = "view";
            }
            else {
                usetype = Request.Params["usetype"].ToString();
            }
            string conn = System.Configuration.ConfigurationManager.ConnectionStrings["SysBase"].ConnectionString;
            Image1.Width = iWidth;
            Image1.Height = iHeight;
            Image1.Attributes.Add("tablename", tablename);
            Image1.Attributes.Add("iformid", iformid);
            Image1.Attributes.Add("onclick", "openImageWindow(this)");
            Image1.Attributes.Add("style", "cursor:pointer");
            sysBaseDAL.common.sqlHelper sHelper = new sysBaseDAL.common.sqlHelper(conn);
            // Selects only rows whose iType is 0 or null and whose sImageID is not empty. The
            // other methods treat these as the visible images.
            string strSql = ("select iRecNo,iTableRecNo,sFileShowName,dInputDate,sFileName,sImageID,sYearMonth FROM [FileUplad] as a where iFormID=\'" 
                        + (sqlText(iformid) + (("\' and sTableName=\'" 
                        + (sqlText(tablename) + (("\' and iTableRecNo=\'" 
                        + (sqlText(iRecNo) + "\' and isnull(iType,0)=0 and isnull(sImageID,\'\')<>\'\' "))))))));
            try {
                // The row is created and added even when no images match. Later handlers rely on
                // Table1.Rows[0] being there.
                System.Web.UI.WebControls.TableRow row = new System.Web.UI.WebControls.TableRow();
                System.Data.DataTable dt = sHelper.getTableData(strSql);
                if ((dt.Rows.Count > 0)) {
                    for (int i = 0; (i < dt.Rows.Count); i = (i + 1)) {
                        System.Web.UI.WebControls.TableCell cell = new System.Web.UI.WebControls.TableCell();
                        cell.Attributes.Add("style", "position:relative;");
                        System.Web.UI.WebControls.Label lb = new System.Web.UI.WebControls.Label();
                        lb.Text = System.Web.HttpUtility.HtmlEncode(dt.Rows[i]["sFileShowName"].ToString());
                        lb.Attributes.Add("style", "cursor:pointer;width:100%; height:50px;line-height:50px;color:blue;word-wrap:break-word; display:block;");
                        // Emits a __doPostBack call whose argument is "showImage:" plus the record
                        // number. RaisePostBackEvent splits that argument apart again.
                        lb.Attributes.Add("onclick", this.Page.ClientScript.GetPostBackEventReference(this, ("showImage:" + dt.Rows[i]["iRecNo"].ToString())));
                        System.Web.UI.WebControls.Image image = new System.Web.UI.WebControls.Image();
                        image.Attributes.Add("title", "删除");
                        image.ImageUrl = "~/images/remove.png";
                        image.Attributes.Add("style", "cursor:pointer;position:absolute;top:0px;left:0px;");
                        // The delete postback is placed inside the $.messager.confirm callback, so
                        // it runs only if the user confirms.
                        image.Attributes.Add("onclick", ("$.messager.confirm(\'您确认删除吗？\',\'您确认删除此图片吗？\',function(r){if(r){" 
                                        + (this.Page.ClientScript.GetPostBackEventReference(this, ("deleteImage:" + dt.Rows[i]["iRecNo"].ToString())) + "}});")));
                        cell.Controls.Add(lb);
                        if ((usetype != "view")) {
                            cell.Controls.Add(image);
                        }
                        // This ID is how showImage and deleteImage find the cell. deleteImage also
                        // reads the number back by taking Substring(9), the length of "tableCell".
                        cell.ID = ("tableCell" + dt.Rows[i]["iRecNo"].ToString());
                        row.Cells.Add(cell);
                        // The first cell is highlighted because Image1 shows row 0 below.
                        if ((i == 0)) {
                            cell.Attributes["style"] = "position:relative;background-color:#efefef;";
                        }
                    }
                    // Builds images/sYearMonth/iformid_tablename_irecno_sImageID_sFileName under
                    // /Base/imageUpload. For example, iformid 5, tablename T, irecno 12, sImageID
                    // 5_T_0 and sFileName a.png give .../5_T_12_5_T_0_a.png. Button1_Click saves
                    // files under the same name.
                    string s = ("/Base/imageUpload/images/" + (dt.Rows[0]["sYearMonth"].ToString() + ("/" + (iformid + ("_" + (tablename + ("_" + (iRecNo + ("_" + (dt.Rows[0]["sImageID"].ToString() + ("_" + dt.Rows[0]["sFileName"].ToString())))))))))));
                    Image1.ImageUrl = s;
                    Image1.Attributes.Add("iTableRecNo", dt.Rows[0]["iTableRecNo"].ToString());
                    Image1.Attributes.Add("iRecNo", dt.Rows[0]["iRecNo"].ToString());
                }
                else {
                    // With no images, the owning record number still comes from the query string,
                    // so client script can attach new images to it.
                    Image1.Attributes.Add("iTableRecNo", iRecNo);
                }
                // The add cell always goes last, after all image cells. Button1_Click reuses it as
                // the new image's cell. The postback happens only when addImage() returns true.
                if ((usetype != "view")) {
                    System.Web.UI.WebControls.TableCell cell = new System.Web.UI.WebControls.TableCell();
                    System.Web.UI.WebControls.LinkButton lb = new System.Web.UI.WebControls.LinkButton();
                    System.Web.UI.WebControls.Image image = new System.Web.UI.WebControls.Image();
                    image.ImageUrl = "~/images/plus.png";
                    lb.Controls.Add(image);
                    lb.OnClientClick = "return addImage()";
                    cell.Controls.Add(lb);
                    row.Cells.Add(cell);
                }
                Table1.Rows.Add(row);
            }
            catch (System.Exception ex) {
                // Any failure, including one from the database, is written straight into the
                // response body.
                Response.Write(ex.Message);
            }
        }
        
        /// <summary>
        /// The prefixes are 10 and 12 characters long, so Substring returns just the number.
        /// int.Parse throws on a non-numeric value, and there is no try here. Arguments with any
        /// other prefix are ignored.
        /// </summary>
        void System.Web.UI.IPostBackEventHandler.RaisePostBackEvent(string eventArgument) {
            if (eventArgument.StartsWith("showImage:")) {
                showImage(int.Parse(eventArgument.Substring(10)));
                return;
            }
            if (eventArgument.StartsWith("deleteImage:")) {
                deleteImage(int.Parse(eventArgument.Substring(12)));
            }
        }
        
        /// <summary>
        /// Switches the preview to one record and moves the highlight to its cell.
        /// </summary>
        private void showImage(int iRecNo) {
            string iformid;
            if ((Request.QueryString["iformid"] == null)) {
                iformid = "";
            }
            else {
                iformid = Request.QueryString["iformid"].ToString();
            }
            string tablename;
            if ((Request.QueryString["tablename"] == null)) {
                tablename = "";
            }
            else {
                tablename = Request.QueryString["tablename"].ToString();
            }
            string irecno;
            if ((Request.QueryString["irecno"] == null)) {
                irecno = "";
            }
            else {
                irecno = Request.QueryString["irecno"].ToString();
            }
            string sRecNo = iRecNo.ToString();
            // Only record numbers that Page_Load rendered for the current query are accepted. Any
            // other number returns without touching the database.
            if ((FindControl(("tableCell" + sRecNo)) == null)) {
                return;
            }
            string conn = System.Configuration.ConfigurationManager.ConnectionStrings["SysBase"].ConnectionString;
            sysBaseDAL.common.sqlHelper sHelper = new sysBaseDAL.common.sqlHelper(conn);
            // The number comes from an int, so it is added to the SQL without escaping.
            string strSql = ("select iRecNo,iTableRecNo,sFileShowName,dInputDate,sYearMonth,sImageID,sFileName FROM [FileUplad] as a where iRecNo=\'" 
                        + (sRecNo + "\' "));
            try {
                System.Data.DataTable dt = sHelper.getTableData(strSql);
                if ((dt.Rows.Count > 0)) {
                    string sp = ("/Base/imageUpload/images/" + (dt.Rows[0]["sYearMonth"].ToString() + ("/" + (iformid + ("_" + (tablename + ("_" + (irecno + ("_" + (dt.Rows[0]["sImageID"].ToString() + ("_" + dt.Rows[0]["sFileName"].ToString())))))))))));
                    Image1.ImageUrl = sp;
                    Image1.Attributes["iRecNo"] = dt.Rows[0]["iRecNo"].ToString();
                    TextBox1.Text = dt.Rows[0]["sFileShowName"].ToString();
                }
                // Sets the style of every cell in the single row: the grey background on the
                // chosen cell and the plain style on all others.
                for (int i = 0; (i < Table1.Rows[0].Cells.Count); i = (i + 1)) {
                    if ((Table1.Rows[0].Cells[i].ID == ("tableCell" + sRecNo))) {
                        Table1.Rows[0].Cells[i].Attributes["style"] = "position:relative;background-color:#efefef;";
                    }
                    else {
                        Table1.Rows[0].Cells[i].Attributes["style"] = "position:relative;";
                    }
                }
            }
            catch (System.Exception ex) {
                // Newlines in the message are escaped so the JavaScript string literal stays on
                // one line.
                ClientScript.RegisterStartupScript(this.GetType(), "", ("<script>alert(\"" 
                                + (ex.Message.Replace("\r\n", "\\r\\n").Replace("\n", "\\n") + "\")</script>")));
            }
        }
        
        /// <summary>
        /// Deletes one record's database row and its two files, then shows the next remaining
        /// image.
        /// </summary>
        private void deleteImage(int iRecNo) {
            string iformid;
            if ((Request.QueryString["iformid"] == null)) {
                iformid = "";
            }
            else {
                iformid = Request.QueryString["iformid"].ToString();
            }
            string tablename;
            if ((Request.QueryString["tablename"] == null)) {
                tablename = "";
            }
            else {
                tablename = Request.QueryString["tablename"].ToString();
            }
            string irecno;
            if ((Request.QueryString["irecno"] == null)) {
                irecno = "";
            }
            else {
                irecno = Request.QueryString["irecno"].ToString();
            }
            string sRecNo = iRecNo.ToString();
            // The same guard as showImage: only cells rendered for the current query can be
            // deleted.
            if ((FindControl(("tableCell" + sRecNo)) == null)) {
                return;
            }
            string conn = System.Configuration.ConfigurationManager.ConnectionStrings["SysBase"].ConnectionString;
            sysBaseDAL.common.sqlHelper sHelper = new sysBaseDAL.common.sqlHelper(conn);
            // Sends the select and the delete as one batch. commExecAndReturn returns the select's
            // result, taken before the row is removed, and the file names are built from it.
            string strSql = ("select * from FileUplad where iRecNo=\'" + (sRecNo + ("\' delete FROM [FileUplad] where iRecNo=\'" 
                        + (sRecNo + "\' "))));
            try {
                System.Data.DataTable dt = sHelper.commExecAndReturn(strSql);
                if ((dt.Rows.Count > 0)) {
                    string path = Server.MapPath("images");
                    string pathFile = (path + ("//" 
                                + (dt.Rows[0]["sYearMonth"].ToString() + ("//" 
                                + (iformid + ("_" + (tablename + ("_" + (irecno + ("_" + (dt.Rows[0]["sImageID"].ToString() + ("_" + dt.Rows[0]["sFileName"].ToString()))))))))))));
                    // Each file is deleted only if it resolves inside the images folder and
                    // exists.
                    if ((isInFolder(path, pathFile) && File.Exists(pathFile))) {
                        File.Delete(pathFile);
                    }
                    // Builds the thumbnail name by putting "_compress" before the last dot, so
                    // a.png becomes a_compress.png. A name with no dot gives -1 here, Substring
                    // then throws, and the catch below shows it as an alert.
                    int idot = dt.Rows[0]["sFileName"].ToString().LastIndexOf(".");
                    string sdot = dt.Rows[0]["sFileName"].ToString().Substring(0, idot);
                    string spath = (sdot + ("_compress." + dt.Rows[0]["sFileName"].ToString().Substring((idot + 1), (dt.Rows[0]["sFileName"].ToString().Length - idot - 1))));
                    string pathFileSmall = (path + ("//" 
                                + (dt.Rows[0]["sYearMonth"].ToString() + ("//" 
                                + (iformid + ("_" + (tablename + ("_" + (irecno + ("_" + (dt.Rows[0]["sImageID"].ToString() + ("_" + spath))))))))))));
                    if ((isInFolder(path, pathFileSmall) && File.Exists(pathFileSmall))) {
                        File.Delete(pathFileSmall);
                    }
                }
                // Removes the deleted record's cell from this request's control tree. The browser
                // page now no longer lists it.
                for (int i = 0; (i < Table1.Rows[0].Cells.Count); i = (i + 1)) {
                    if ((Table1.Rows[0].Cells[i].ID == ("tableCell" + sRecNo))) {
                        Table1.Rows[0].Cells.RemoveAt(i);
                        break;
                    }
                }
                Image1.ImageUrl = "";
                // When only one cell is left, it is the add cell, which has no ID and so cannot be
                // parsed, and the preview stays empty. Otherwise the first cell's number is taken
                // from after "tableCell" and shown through showImage.
                if ((Table1.Rows[0].Cells.Count > 1)) {
                    showImage(int.Parse(Table1.Rows[0].Cells[0].ID.Substring(9)));
                }
            }
            catch (System.Exception ex) {
                ClientScript.RegisterStartupScript(this.GetType(), "", ("<script>alert(\"" 
                                + (ex.Message.Replace("\r\n", "\\r\\n").Replace("\n", "\\n") + "\")</script>")));
            }
        }
        
        private void lbText_Click(object sender, System.EventArgs e) {
            string iformid;
            if ((Request.QueryString["iformid"] == null)) {
                iformid = "";
            }
            else {
                iformid = Request.QueryString["iformid"].ToString();
            }
            string tablename;
            if ((Request.QueryString["tablename"] == null)) {
                tablename = "";
            }
            else {
                tablename = Request.QueryString["tablename"].ToString();
            }
            string irecno;
            if ((Request.QueryString["irecno"] == null)) {
                irecno = "";
            }
            else {
                irecno = Request.QueryString["irecno"].ToString();
            }
            System.Web.UI.WebControls.LinkButton lb = (sender as System.Web.UI.WebControls.LinkButton);
            string getID = lb.ID;
            string conn = System.Configuration.ConfigurationManager.ConnectionStrings["SysBase"].ConnectionString;
            sysBaseDAL.common.sqlHelper sHelper = new sysBaseDAL.common.sqlHelper(conn);
            string strSql = ("select iRecNo,iTableRecNo,sFileShowName,dInputDate,sYearMonth,sImageID,sFileName FROM [FileUplad] as a where iRecNo=\'" 
                        + (sqlText(getID) + "\' "));
            try {
                System.Data.DataTable dt = sHelper.getTableData(strSql);
                if ((dt.Rows.Count > 0)) {
                    string sp = ("/Base/imageUpload/images/" + (dt.Rows[0]["sYearMonth"].ToString() + ("/" + (iformid + ("_" + (tablename + ("_" + (irecno + ("_" + (dt.Rows[0]["sImageID"].ToString() + ("_" + dt.Rows[0]["sFileName"].ToString())))))))))));
                    Image1.ImageUrl = sp;
                    TextBox1.Text = dt.Rows[0]["sFileShowName"].ToString();
                }
            }
            catch {
            }
        }
        
        /// <summary>
        /// Validates the posted file, records it in FileUplad, saves it and its thumbnail, and
        /// turns the add cell into a cell for the new image.
        /// </summary>
        protected void Button1_Click(object sender, System.EventArgs e) {
            if (FileUpload1.HasFile) {
                System.String contentType = FileUpload1.PostedFile.ContentType.ToLower();
                int filelength = FileUpload1.PostedFile.ContentLength;
                int iSize;
                // The limit is given in KB and defaults to 200, so files larger than 1024 × 200 =
                // 204800 bytes are rejected.
                if ((Request["filesize"] == null)) {
                    iSize = 200;
                }
                else {
                    iSize = Convert.ToInt32(Request["filesize"].ToString());
                }
                if ((filelength > (1024 * iSize))) {
                    ClientScript.RegisterStartupScript(this.GetType(), "", ("<script>alert(\"文件太大，不能超过" 
                                    + (iSize.ToString() + "KB\")</script>")));
                    return;
                }
                // Requires both a content type containing "image" and one of the listed
                // extensions, compared in lower case.
                if ((contentType.Contains("image") && (Array.IndexOf(new string[] {".jpg", ".jpeg", ".png", ".gif", ".bmp"}, Path.GetExtension(FileUpload1.FileName).ToLower()) >= 0))) {
                    string iformid;
                    if ((Request.QueryString["iformid"] == null)) {
                        iformid = "";
                    }
                    else {
                        iformid = Request.QueryString["iformid"].ToString();
                    }
                    string tablename;
                    if ((Request.QueryString["tablename"] == null)) {
                        tablename = "";
                    }
                    else {
                        tablename = Request.QueryString["tablename"].ToString();
                    }
                    string iRecNo;
                    if ((Request.QueryString["irecno"] == null)) {
                        iRecNo = "";
                    }
                    else {
                        iRecNo = Request.QueryString["irecno"].ToString();
                    }
                    string usetype;
                    // Unlike Page_Load, this reads usetype only from the query string.
                    if ((Request.QueryString["usetype"] == null)) {
                        usetype = "view";
                    }
                    else {
                        usetype = Request.QueryString["usetype"].ToString();
                    }
                    if ((Request.QueryString["width"] != null)) {
                        Convert.ToInt32(Request.QueryString["width"]);
                    }
                    if ((Request.QueryString["height"] != null)) {
                        Convert.ToInt32(Request.QueryString["height"]);
                    }
                    // The count includes the add cell. For example, iformid 5 and tablename T with
                    // two cells give the imageID "5_T_2".
                    int curNumber = Table1.Rows[0].Cells.Count;
                    string imageID = ((iformid + "_") 
                                + (tablename + ("_" + curNumber)));
                    System.DateTime dt = System.DateTime.Now;
                    // The yyyy-MM value is both stored as sYearMonth and used as the subfolder
                    // under images, so the other methods' paths match the saved file.
                    string dir = dt.ToString("yyyy-MM");
                    System.Text.StringBuilder strSql = new System.Text.StringBuilder();
                    strSql.Append(" insert into FileUplad (iFormID,sTableName,iTableRecNo,sYearMonth,sFileName,sFileShowName,sUserID,dInputDate,sImageID,iType) values ");
                    System.DateTime thisDay = System.DateTime.Now;
                    // A timestamp to the ten-thousandth of a second goes before the uploaded name,
                    // in the form yyyyMMddHHmmss_ffff_name, so repeated uploads of the same name
                    // get different files.
                    string subDay = thisDay.ToString("yyyyMMddHHmmss_ffff", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                    string filename = (subDay + ("_" + FileUpload1.FileName));
                    // iType is set to 0, which the Page_Load filter requires for the image to be
                    // listed later.
                    strSql.Append((" (\'" 
                                    + (sqlText(iformid) + ("\',\'" 
                                    + (sqlText(tablename) + ("\',\'" 
                                    + (sqlText(iRecNo) + ("\',\'" 
                                    + (dir + ("\',\'" 
                                    + (sqlText(filename) + ("\',\'" 
                                    + (sqlText(TextBox1.Text) + ("\',\'" 
                                    + (sqlText(System.Web.HttpContext.Current.User.Identity.Name) + ("\',\'" 
                                    + (System.DateTime.Now.ToString() + ("\',\'" 
                                    + (sqlText(imageID) + "\',0) ")))))))))))))))))));
                    // The added select returns the new identity as a one-row table named iRecNo,
                    // which commExecAndReturn hands back.
                    strSql.Append(" select SCOPE_IDENTITY() as iRecNo");
                    string imagesRoot = Server.MapPath("images");
                    string targetFile = (imagesRoot + ("//" + (dir + ("//" + (iformid + ("_" + (tablename + ("_" + (iRecNo + ("_" + (imageID + ("_" + filename))))))))))));
                    // The target path is checked before the insert, so a rejected name leaves no
                    // database row and no file.
                    if ((isInFolder(imagesRoot, targetFile) == false)) {
                        ClientScript.RegisterStartupScript(this.GetType(), "", "<script>alert(\'文件格式不正确！\')</script>");
                        TextBox1.Text = "";
                        return;
                    }
                    try {
                        sysBaseDAL.common.sqlHelper sHelper = new sysBaseDAL.common.sqlHelper(System.Configuration.ConfigurationManager.ConnectionStrings["SysBase"].ConnectionString);
                        // The row is inserted before the file is saved. The new record number is
                        // used below for the cell ID and the postback arguments.
                        System.Data.DataTable recnoDt = sHelper.commExecAndReturn(strSql.ToString());
                        string path = Server.MapPath("images");
                        // The month folder is created on the first upload of each month.
                        if ((Directory.Exists(path + ("//" + dir)) == false)) {
                            Directory.CreateDirectory((path + ("//" + dir)));
                        }
                        FileUpload1.SaveAs((path + ("//" 
                                    + (dir + ("//" 
                                    + (iformid + ("_" 
                                    + (tablename + ("_" 
                                    + (iRecNo + ("_" 
                                    + (imageID + ("_" + filename)))))))))))));
                        string pathFile = (path + ("//" 
                                    + (dir + ("//" 
                                    + (iformid + ("_" 
                                    + (tablename + ("_" 
                                    + (iRecNo + ("_" 
                                    + (imageID + ("_" + filename))))))))))));
                        // Uses the same "_compress" naming as deleteImage, so deleting the image
                        // also finds the thumbnail.
                        int idot = filename.LastIndexOf(".");
                        string sdot = filename.Substring(0, idot);
                        string spath = (sdot + ("_compress." + filename.Substring((idot + 1), (filename.Length - idot - 1))));
                        string pathFileSmall = (path + ("//" 
                                    + (dir + ("//" 
                                    + (iformid + ("_" 
                                    + (tablename + ("_" 
                                    + (iRecNo + ("_" 
                                    + (imageID + ("_" + spath))))))))))));
                        sysBaseBll.imageHelper imgH = new sysBaseBll.imageHelper();
                        // The thumbnail is generated from the saved file and written to
                        // pathFileSmall.
                        imgH.getThumImage(pathFile, 15, 3, pathFileSmall);
                        Image1.ImageUrl = ("images/" 
                                    + (dir + ("/" 
                                    + (iformid + ("_" 
                                    + (tablename + ("_" 
                                    + (iRecNo + ("_" 
                                    + (imageID + ("_" + filename)))))))))));
                        Image1.Attributes["iRecNo"] = recnoDt.Rows[0]["iRecNo"].ToString();
                        System.Web.UI.WebControls.TableRow row = Table1.Rows[0];
                        // The last cell, which was the add cell, is cleared and becomes the new
                        // image's cell. A fresh add cell is appended after it below.
                        System.Web.UI.WebControls.TableCell cell = row.Cells[(row.Cells.Count - 1)];
                        cell.Controls.Clear();
                        cell.Attributes.Add("style", "position:relative;background-color:#efefef;");
                        System.Web.UI.WebControls.Label lb = new System.Web.UI.WebControls.Label();
                        lb.Text = System.Web.HttpUtility.HtmlEncode(TextBox1.Text);
                        lb.Attributes.Add("style", "cursor:pointer;width:100%; height:50px;line-height:50px;color:blue;word-wrap:break-word; display:block;");
                        // Reads column 0, the identity returned by SCOPE_IDENTITY, so these
                        // handlers get the same number as the cell ID.
                        lb.Attributes.Add("onclick", this.Page.ClientScript.GetPostBackEventReference(this, ("showImage:" + recnoDt.Rows[0][0].ToString())));
                        System.Web.UI.WebControls.Image image = new System.Web.UI.WebControls.Image();
                        image.Attributes.Add("title", "删除");
                        image.Attributes.Add("onclick", ("$.messager.confirm(\'您确认删除吗？\',\'您确认删除此图片吗？\',function(r){if(r){" 
                                        + (this.Page.ClientScript.GetPostBackEventReference(this, ("deleteImage:" + recnoDt.Rows[0][0].ToString())) + "}});")));
                        image.ImageUrl = "~/images/remove.png";
                        image.Attributes.Add("style", "cursor:pointer;position:absolute;top:0px;left:0px;");
                        cell.Controls.Add(lb);
                        cell.Controls.Add(image);
                        cell.ID = ("tableCell" + recnoDt.Rows[0]["iRecNo"].ToString());
                        // Removes the highlight from every cell except the new one, which got the
                        // grey style above.
                        for (int i = 0; (i < Table1.Rows[0].Cells.Count); i = (i + 1)) {
                            if ((Table1.Rows[0].Cells[i].ID != ("tableCell" + recnoDt.Rows[0]["iRecNo"].ToString()))) {
                                Table1.Rows[0].Cells[i].Attributes["style"] = "position:relative;";
                            }
                        }
                        System.Web.UI.WebControls.TableCell cell1 = new System.Web.UI.WebControls.TableCell();
                        System.Web.UI.WebControls.LinkButton lb1 = new System.Web.UI.WebControls.LinkButton();
                        System.Web.UI.WebControls.Image image1 = new System.Web.UI.WebControls.Image();
                        image1.ImageUrl = "~/images/plus.png";
                        lb1.Controls.Add(image1);
                        lb1.OnClientClick = "return addImage()";
                        cell1.Controls.Add(lb1);
                        row.Cells.Add(cell1);
                        // When usetype is not "add", the stored procedure's result is read and
                        // each sPath under images is deleted along with its "_compress" thumbnail.
                        // Each deletion still requires the path to resolve inside the images
                        // folder. Any failure in this step is ignored.
                        if ((usetype != "add")) {
                            try {
                                System.Data.DataTable dt1 = sHelper.commExecAndReturn(("exec SpGetFilePathWithoutData \'" 
                                                + (sqlText(iformid) + ("\',\'" 
                                                + (sqlText(tablename) + ("\',\'" 
                                                + (sqlText(iRecNo) + "\' ")))))));
                                if ((dt1.Rows.Count > 0)) {
                                    for (int j = 0; (j < dt1.Rows.Count); j = (j + 1)) {
                                        System.String strPath = dt1.Rows[j]["sPath"].ToString();
                                        string getPath = Server.MapPath(("images/" + strPath));
                                        if ((isInFolder(path, getPath) && File.Exists(getPath))) {
                                            File.Delete(getPath);
                                        }
                                        // The thumbnail name is built the same way as above:
                                        // "_compress" goes before the last dot of sPath.
                                        int iPos = strPath.LastIndexOf(".");
                                        string strTemp = strPath.Substring(0, iPos);
                                        string smallPath = (strTemp + ("_compress." + strPath.Substring((iPos + 1), (strPath.Length - iPos - 1))));
                                        getPath = Server.MapPath(("images/" + smallPath));
                                        if ((isInFolder(path, getPath) && File.Exists(getPath))) {
                                            File.Delete(getPath);
                                        }
                                    }
                                }
                            }
                            catch {
                            }
                        }
                    }
                    catch (System.Exception ex) {
                        ClientScript.RegisterStartupScript(this.GetType(), "", ("<script>alert(\"" 
                                        + (ex.Message.Replace("\r\n", "\\r\\n").Replace("\n", "\\n") + "\")</script>")));
                    }
                }
                else {
                    ClientScript.RegisterStartupScript(this.GetType(), "", "<script>alert(\'文件格式不正确！\')</script>");
                }
                // The name box is cleared after every attempt that included a file, whether it
                // succeeded or failed.
                TextBox1.Text = "";
            }
            else {
                ClientScript.RegisterStartupScript(this.GetType(), "", "<script>alert(\'你还没有选择文件\');</script>");
            }
        }
    }
}
