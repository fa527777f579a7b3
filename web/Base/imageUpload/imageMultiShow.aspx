<%@ Page Language="C#" Inherits="ASP.Base_imageUpload_imageMultiShow" %>
<!DOCTYPE html>
<html>
<head>
    <title>imageMultiShow</title>
    <link rel="stylesheet" type="text/css" href="/node_modules/jquery-easyui/css/easyui.css" />
    <script type="text/javascript" src="/node_modules/jquery-easyui/js/jquery.min.js"></script>
    <script type="text/javascript" src="/node_modules/jquery-easyui/js/jquery.easyui.min.js"></script>
    <script type="text/javascript">
        function openImageWindow(img) {
            window.open(img.src);
        }
        function addImage() {
            document.getElementById('<%= FileUpload1.ClientID %>').click();
            return false;
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:Image ID="Image1" runat="server" />
        <asp:Table ID="Table1" runat="server" />
        <asp:FileUpload ID="FileUpload1" runat="server" />
        <asp:TextBox ID="TextBox1" runat="server" />
        <asp:Button ID="Button1" runat="server" Text="上传" OnClick="Button1_Click" />
    </form>
</body>
</html>
