<%@ WebService Language="C#" Class="TelmeDor.ImageProcessor.ImageProcessorWebService" %>
