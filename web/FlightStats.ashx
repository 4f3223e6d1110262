<%@ WebHandler Language="C#" Class="DallaFen.FlightStatsHandler" %>
