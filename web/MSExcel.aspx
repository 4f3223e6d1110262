<%@ Page Language="C#" Inherits="DallaFen.MSExcel" %>
