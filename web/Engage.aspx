<%@ Page Language="C#" Inherits="DallaFen.Engage" %>
