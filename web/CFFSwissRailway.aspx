<%@ Page Language="C#" Inherits="DallaFen.CFFSwissRailway" %>
