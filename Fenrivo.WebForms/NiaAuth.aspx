<%@ Page Language="C#" AutoEventWireup="true" Inherits="Fenrivo.WebForms.NiaAuth" %>
