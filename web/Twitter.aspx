<%@ Page Language="C#" Inherits="DallaFen.Twitter" %>
