<%@ Page Language="C#" Inherits="DallaFen.Workplace" %>
