<%@ Page Language="C#" Inherits="DallaFen.GoogleSheet" %>
