<%@ Application Language="C#" Inherits="Demo.WebForms.Global" %>
