<%@ Page Language="C#" Inherits="WebApplication.WebForm" %>
<!DOCTYPE html>
<html>
<head>
  <title>WebForm</title>
  <script src="https://res.wx.qq.com/open/js/jweixin-1.6.0.js"></script>
  <script>
    wx.config({
      appId: '<%= entity.AppId %>',
      timestamp: <%= entity.Timestamp %>,
      nonceStr: '<%= entity.NonceStr %>',
      signature: '<%= entity.Signature %>',
      jsApiList: []
    });
  </script>
</head>
<body>
  <p>Url: <%= entity.Url %></p>
</body>
</html>
